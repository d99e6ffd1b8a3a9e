/*
 * Paged list wrapper carrying tax mapping rows for a data grid.
 */
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.FattureInCloud.Models;

public record FicTaxMappingListModel : BasePagedListModel<FicTaxMappingModel>
{
}
