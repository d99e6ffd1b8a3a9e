/*
 * A page of order sync rows for the admin grid.
 */
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.FattureInCloud.Models;

public record FicOrderSyncListModel : BasePagedListModel<FicOrderSyncModel>;
