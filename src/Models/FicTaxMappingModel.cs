/*
 * Edit and display model for one tax mapping row, linking a store, country, customer type and VAT
 * type to a document note and a display order. Each Id pairs with a Name for showing the chosen
 * value. Each Available list holds the dropdown options for that Id. The constructor starts every
 * list empty rather than null, so code can add options or enumerate them without a null check.
 */
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.FattureInCloud.Models;

public record FicTaxMappingModel : BaseNopEntityModel
{
	public FicTaxMappingModel()
	{
		AvailableStores = new List<SelectListItem>();
		AvailableCountries = new List<SelectListItem>();
		AvailableCustomerTypes = new List<SelectListItem>();
		AvailableVatTypes = new List<SelectListItem>();
	}

	/// <summary>
	/// Field labels come from the localized resource keys named in these attributes.
	/// </summary>
	[NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.TaxMapping.Fields.Store")]
	public int StoreId { get; set; }
	public string StoreName { get; set; }

	[NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.TaxMapping.Fields.Country")]
	public int CountryId { get; set; }
	public string CountryName { get; set; }

	[NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.TaxMapping.Fields.CustomerType")]
	public int CustomerTypeId { get; set; }
	public string CustomerTypeName { get; set; }

	[NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.TaxMapping.Fields.VatType")]
	public int VatTypeId { get; set; }
	public string VatTypeName { get; set; }

	[NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.TaxMapping.Fields.DocumentNote")]
	public string DocumentNote { get; set; }

	[NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.TaxMapping.Fields.DisplayOrder")]
	public int DisplayOrder { get; set; }

	public IList<SelectListItem> AvailableStores { get; set; }
	public IList<SelectListItem> AvailableCountries { get; set; }
	public IList<SelectListItem> AvailableCustomerTypes { get; set; }
	public IList<SelectListItem> AvailableVatTypes { get; set; }
}
