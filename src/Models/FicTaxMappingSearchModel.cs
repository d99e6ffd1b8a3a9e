/*
 * Search criteria for the tax mapping list, using only the inherited paging fields.
 */
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.FattureInCloud.Models;

public record FicTaxMappingSearchModel : BaseSearchModel
{
}
