/*
 * Holds the admin filters for searching order sync records, each with the option list for its
 * drop-down. The constructor starts every list empty so a view can enumerate them before they are
 * filled. BaseSearchModel from nopCommerce adds the paging fields.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.FattureInCloud.Models;

public record FicOrderSyncSearchModel : BaseSearchModel
{
    public FicOrderSyncSearchModel()
    {
        AvailableStores = new List<SelectListItem>();
        AvailableStatuses = new List<SelectListItem>();
        AvailablePaymentStatuses = new List<SelectListItem>();
        AvailableEInvoiceStatuses = new List<SelectListItem>();
    }
    /// <summary>
    /// These filter ids are plain ints, so an unselected choice binds as zero. OrderId and the date
    /// bounds are nullable instead, so null means not set.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.Sync.Search.Store")]
    public int StoreId { get; set; }

    public IList<SelectListItem> AvailableStores { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.Sync.Search.Status")]
    public int StatusId { get; set; }

    public IList<SelectListItem> AvailableStatuses { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.Sync.Search.PaymentStatus")]
    public int PaymentStatusId { get; set; }

    public IList<SelectListItem> AvailablePaymentStatuses { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.Sync.Search.EInvoiceStatus")]
    public int EInvoiceStatusId { get; set; }

    public IList<SelectListItem> AvailableEInvoiceStatuses { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.Sync.Search.OrderId")]
    [UIHint("Int32Nullable")]
    public int? OrderId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.Sync.Search.DocumentText")]
    public string DocumentText { get; set; }

    /// <summary>
    /// MissingFrom and MissingTo use the nullable date editor, so either bound can be left empty.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.Sync.Missing.From")]
    [UIHint("DateNullable")]
    public DateTime? MissingFrom { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.Sync.Missing.To")]
    [UIHint("DateNullable")]
    public DateTime? MissingTo { get; set; }
}
