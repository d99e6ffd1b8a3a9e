/*
 * Carries every value the add-on's settings page shows and posts back: connection and account
 * data, document, customer, product, VAT, payment, refund, notification, e-invoicing, logging and
 * licence options. Most editable settings come as a pair: a value, plus a bool with the same name
 * and the suffix _OverrideForStore. Under nopCommerce's multi-store convention, that flag marks
 * whether the store chosen by ActiveStoreScopeConfiguration keeps its own value. Each choice
 * field, stored as an int or a string, sits next to an IList<SelectListItem> that holds the
 * options a view can offer. Read-only status fields, such as connection state, company data and
 * licence details, have no override flag.
 */
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc;
using Nop.Web.Framework.Mvc.ModelBinding;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace MelveVo.Plugin.Misc.FattureInCloud.Models
{
    /// <summary>
    /// Declared as a record, so equality compares property values. The list properties still
    /// compare by reference, so two models whose lists have equal content but are different
    /// instances are not equal.
    /// </summary>
    public record ConfigurationModel : BaseNopModel
    {
        /// <summary>
        /// Every collection starts as an empty list, so a view or controller can enumerate it or
        /// Add to it without a null check. Scalar properties keep the language defaults: 0, false,
        /// null, and DateTime.MinValue for ExportFromDateUtc.
        /// </summary>
        public ConfigurationModel()
        {
            SetupWarnings                      = new List<string>();
            AvailableAuthModes                 = new List<SelectListItem>();
            AvailableCompanies                 = new List<SelectListItem>();
            AvailableDocumentTypes             = new List<SelectListItem>();
            AvailableExportTriggers            = new List<SelectListItem>();
            AvailablePaymentMethods            = new List<SelectListItem>();
            // Holds the chosen values of a multi-select as strings, not as select items. A freshly
            // constructed model therefore reports no exclusions rather than null.
            SelectedExcludedPaymentMethods     = new List<string>();
            AvailableInvoiceDateSources        = new List<SelectListItem>();
            AvailableTaxModes                  = new List<SelectListItem>();
            AvailableDocumentLanguages         = new List<SelectListItem>();
            AvailableTemplates                 = new List<SelectListItem>();
            AvailableClientModes               = new List<SelectListItem>();
            AvailableItemSyncModes             = new List<SelectListItem>();
            AvailableProductKeys               = new List<SelectListItem>();
            AvailableTaxRegimes                = new List<SelectListItem>();
            AvailableSalesTypes                = new List<SelectListItem>();
            AvailableZeroVatTypes              = new List<SelectListItem>();
            AvailableFicPaymentMethods         = new List<SelectListItem>();
            AvailableFicPaymentAccounts        = new List<SelectListItem>();
            AvailableEInvoicePaymentCodes      = new List<SelectListItem>();
            // These two are plain string lists, not select items, so they carry names only, with
            // no selected state and no separate value.
            PaymentMethodList                  = new List<string>();
            PaymentAccountList                 = new List<string>();
            AvailableLogModes                  = new List<SelectListItem>();
        }

        /// <summary>
        /// The store scope the page is editing. In nopCommerce's convention, 0 stands for the
        /// all-stores scope, where the _OverrideForStore flags below do not apply.
        /// </summary>
        public int ActiveStoreScopeConfiguration { get; set; }

        #region Connection

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.Fields.Enabled")]
        public bool Enabled { get; set; }
        /// <summary>
        /// The first of the _OverrideForStore flags. Each one pairs with the property that shares
        /// its prefix and only has meaning when a single store scope is active.
        /// </summary>
        public bool Enabled_OverrideForStore { get; set; }

        /// <summary>
        /// The choice is stored as an int, while AvailableAuthModes offers options whose Value is a
        /// string. The selected Value must be a number's text to bind back into AuthModeId.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.Fields.AuthMode")]
        public int AuthModeId { get; set; }
        public bool AuthModeId_OverrideForStore { get; set; }
        public IList<SelectListItem> AvailableAuthModes { get; set; }

        /// <summary>
        /// DataType.Password marks this as a secret input. [NoTrim] stops nopCommerce's model
        /// binding from trimming the posted text, so leading or trailing spaces in a token are kept
        /// as typed.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.Fields.ManualAccessToken")]
        [DataType(DataType.Password)]
        [NoTrim]
        public string ManualAccessToken { get; set; }
        public bool ManualAccessToken_OverrideForStore { get; set; }
        /// <summary>
        /// Kept apart from ManualAccessToken, so whether a token is stored can be reported even
        /// when the text field itself is empty. It has no override flag.
        /// </summary>
        public bool HasManualToken { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.Fields.ClientId")]
        public string ClientId { get; set; }
        public bool ClientId_OverrideForStore { get; set; }

        /// <summary>
        /// Handled the same way as ManualAccessToken: a password input, no trimming, and a separate
        /// HasClientSecret flag for presence.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.Fields.ClientSecret")]
        [DataType(DataType.Password)]
        [NoTrim]
        public string ClientSecret { get; set; }
        public bool ClientSecret_OverrideForStore { get; set; }
        public bool HasClientSecret { get; set; }

        /// <summary>
        /// Unlike the connection fields around it, RedirectUrl has no display-name resource and no
        /// override flag.
        /// </summary>
        public string RedirectUrl { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.Fields.CompanyId")]
        public int CompanyId { get; set; }
        public bool CompanyId_OverrideForStore { get; set; }
        /// <summary>
        /// CompanyId is an int, while the options in AvailableCompanies carry string values. The
        /// same int-versus-string pairing holds for every *Id choice below.
        /// </summary>
        public IList<SelectListItem> AvailableCompanies { get; set; }

        /// <summary>
        /// Two separate flags, so a token can be present while the connection is reported as not
        /// working. Neither is bound to a store scope.
        /// </summary>
        public bool HasToken { get; set; }
        public bool IsConnected { get; set; }

        public string CompanyName { get; set; }
        public string CompanyVatNumber { get; set; }

        public string CompanyPlan { get; set; }

        /// <summary>
        /// Nullable, so null means no expiry date is known, as distinct from a real date.
        /// </summary>
        public DateTime? LicenseExpireOn { get; set; }

        public bool EInvoiceFunction { get; set; }

        /// <summary>
        /// Both timestamps are nullable, so null rather than DateTime.MinValue signals a check that
        /// has not run or an expiry that is not known.
        /// </summary>
        public DateTime? ConnectionCheckedOn { get; set; }
        public DateTime? AccessTokenExpiresOn { get; set; }
        /// <summary>
        /// SetupWarnings starts empty and holds any number of free-text messages. ListsError is a
        /// single string and stays null unless something sets it.
        /// </summary>
        public IList<string> SetupWarnings { get; set; }
        public string ListsError { get; set; }

        #endregion

        #region Sync settings

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.Fields.DocumentType")]
        public int DocumentTypeId { get; set; }
        public bool DocumentTypeId_OverrideForStore { get; set; }
        public IList<SelectListItem> AvailableDocumentTypes { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.Fields.ExportTrigger")]
        public int ExportTriggerId { get; set; }
        public bool ExportTriggerId_OverrideForStore { get; set; }
        public IList<SelectListItem> AvailableExportTriggers { get; set; }

        /// <summary>
        /// A non-nullable DateTime rendered with the DateTime editor template, so an unset value
        /// reads as DateTime.MinValue. The Utc suffix names the expected kind, but nothing in this
        /// model converts the value or checks its DateTimeKind.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.Fields.ExportFromDateUtc")]
        [UIHint("DateTime")]
        public DateTime ExportFromDateUtc { get; set; }
        public bool ExportFromDateUtc_OverrideForStore { get; set; }

        /// <summary>
        /// The matching override flag drops the Selected prefix and is called
        /// ExcludedPaymentMethods_OverrideForStore. Anything that pairs values and flags by name
        /// has to allow for that difference.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.Fields.ExcludedPaymentMethods")]
        public IList<string> SelectedExcludedPaymentMethods { get; set; }
        public bool ExcludedPaymentMethods_OverrideForStore { get; set; }
        public IList<SelectListItem> AvailablePaymentMethods { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.Fields.SkipZeroTotalOrders")]
        public bool SkipZeroTotalOrders { get; set; }
        public bool SkipZeroTotalOrders_OverrideForStore { get; set; }

        /// <summary>
        /// No validation attribute limits this value, so any int binds, including 0 or a negative
        /// number.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.Fields.MaxUploadAttempts")]
        public int MaxUploadAttempts { get; set; }
        public bool MaxUploadAttempts_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.Fields.Numeration")]
        public string Numeration { get; set; }
        public bool Numeration_OverrideForStore { get; set; }
        /// <summary>
        /// A single string with no display resource and no override flag, held beside Numeration.
        /// Its layout is not defined anywhere in this model.
        /// </summary>
        public string KnownNumerations { get; set; }

        #endregion

        #region Invoice template (PDF) defaults

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.Fields.InvoiceDateSource")]
        public int InvoiceDateSourceId { get; set; }
        public bool InvoiceDateSourceId_OverrideForStore { get; set; }
        public IList<SelectListItem> AvailableInvoiceDateSources { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.Fields.TaxMode")]
        public int TaxModeId { get; set; }
        public bool TaxModeId_OverrideForStore { get; set; }
        public IList<SelectListItem> AvailableTaxModes { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.Fields.DocumentLanguage")]
        public int DocumentLanguageId { get; set; }
        public bool DocumentLanguageId_OverrideForStore { get; set; }
        public IList<SelectListItem> AvailableDocumentLanguages { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.Fields.TemplateId")]
        public int TemplateId { get; set; }
        public bool TemplateId_OverrideForStore { get; set; }
        public IList<SelectListItem> AvailableTemplates { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.Fields.VisibleSubject")]
        public string VisibleSubject { get; set; }
        public bool VisibleSubject_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.Fields.DocumentNotes")]
        public string DocumentNotes { get; set; }
        public bool DocumentNotes_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.Fields.UnitName")]
        public string UnitName { get; set; }
        public bool UnitName_OverrideForStore { get; set; }

        /// <summary>
        /// Like the other int settings, it has no range attribute, and it stays 0 when the form
        /// does not post it.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.Fields.PaymentTermDays")]
        public int PaymentTermDays { get; set; }
        public bool PaymentTermDays_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.Fields.VerifyTotals")]
        public bool VerifyTotals { get; set; }
        public bool VerifyTotals_OverrideForStore { get; set; }

        #endregion

        #region Client settings

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.Fields.ClientMode")]
        public int ClientModeId { get; set; }
        public bool ClientModeId_OverrideForStore { get; set; }
        public IList<SelectListItem> AvailableClientModes { get; set; }

        /// <summary>
        /// UseCompanyAsClient is a bool independent of ClientModeId, so both can be set at once.
        /// This model does not say which one takes precedence.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.Fields.UseCompanyAsClient")]
        public bool UseCompanyAsClient { get; set; }
        public bool UseCompanyAsClient_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.Fields.TaxCodeAttributeName")]
        public string TaxCodeAttributeName { get; set; }
        public bool TaxCodeAttributeName_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.Fields.PecAttributeName")]
        public string PecAttributeName { get; set; }
        public bool PecAttributeName_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.Fields.SdiCodeAttributeName")]
        public string SdiCodeAttributeName { get; set; }
        public bool SdiCodeAttributeName_OverrideForStore { get; set; }

        /// <summary>
        /// One string, not a list, with no override flag. It sits beside the three attribute-name
        /// fields above, each of which is a plain string.
        /// </summary>
        public string AttributeNames { get; set; }

        #endregion

        #region Item settings

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.Fields.ItemSyncMode")]
        public int ItemSyncModeId { get; set; }
        public bool ItemSyncModeId_OverrideForStore { get; set; }
        public IList<SelectListItem> AvailableItemSyncModes { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.Fields.ProductKey")]
        public int ProductKeyId { get; set; }
        public bool ProductKeyId_OverrideForStore { get; set; }
        public IList<SelectListItem> AvailableProductKeys { get; set; }

        #endregion

        #region Tax settings

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.Fields.TaxRegime")]
        public int TaxRegimeId { get; set; }
        public bool TaxRegimeId_OverrideForStore { get; set; }
        public IList<SelectListItem> AvailableTaxRegimes { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.Fields.SalesType")]
        public int SalesTypeId { get; set; }
        public bool SalesTypeId_OverrideForStore { get; set; }
        public IList<SelectListItem> AvailableSalesTypes { get; set; }

        /// <summary>
        /// The only VAT-type option list in the model. None of the six *VatTypeId properties below
        /// has a list of its own.
        /// </summary>
        public IList<SelectListItem> AvailableZeroVatTypes { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.Fields.ZeroRateVatTypeId")]
        public int ZeroRateVatTypeId { get; set; }
        public bool ZeroRateVatTypeId_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.Fields.ForfettarioVatTypeId")]
        public int ForfettarioVatTypeId { get; set; }
        public bool ForfettarioVatTypeId_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.Fields.IntraEuGoodsVatTypeId")]
        public int IntraEuGoodsVatTypeId { get; set; }
        public bool IntraEuGoodsVatTypeId_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.Fields.IntraEuServicesVatTypeId")]
        public int IntraEuServicesVatTypeId { get; set; }
        public bool IntraEuServicesVatTypeId_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.Fields.ExportGoodsVatTypeId")]
        public int ExportGoodsVatTypeId { get; set; }
        public bool ExportGoodsVatTypeId_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.Fields.ExportServicesVatTypeId")]
        public int ExportServicesVatTypeId { get; set; }
        public bool ExportServicesVatTypeId_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.Fields.ApplyStampDuty")]
        public bool ApplyStampDuty { get; set; }
        public bool ApplyStampDuty_OverrideForStore { get; set; }

        /// <summary>
        /// A decimal kept separately from ApplyStampDuty, so an amount stays stored while stamp
        /// duty is switched off. No attribute limits its range or sign.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.Fields.StampDutyAmount")]
        public decimal StampDutyAmount { get; set; }
        public bool StampDutyAmount_OverrideForStore { get; set; }

        #endregion

        #region Payment settings

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.Fields.DefaultPaymentMethodId")]
        public int DefaultPaymentMethodId { get; set; }
        public bool DefaultPaymentMethodId_OverrideForStore { get; set; }
        public IList<SelectListItem> AvailableFicPaymentMethods { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.Fields.DefaultPaymentAccountId")]
        public int DefaultPaymentAccountId { get; set; }
        public bool DefaultPaymentAccountId_OverrideForStore { get; set; }
        public IList<SelectListItem> AvailableFicPaymentAccounts { get; set; }

        /// <summary>
        /// The whole mapping arrives as one string. PaymentMethodList and PaymentAccountList below
        /// hold plain names, and neither has an override flag.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.Fields.PaymentMethodMappings")]
        public string PaymentMethodMappings { get; set; }
        public bool PaymentMethodMappings_OverrideForStore { get; set; }

        public IList<string> PaymentMethodList { get; set; }
        public IList<string> PaymentAccountList { get; set; }

        /// <summary>
        /// Unlike the int *Id settings, this code is a string, so a selected option's Value binds
        /// to it without conversion.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.Fields.EInvoicePaymentCode")]
        public string EInvoicePaymentCode { get; set; }
        public bool EInvoicePaymentCode_OverrideForStore { get; set; }
        public IList<SelectListItem> AvailableEInvoicePaymentCodes { get; set; }

        #endregion

        #region Order feedback and refunds

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.Fields.MarkOrdersPaid")]
        public bool MarkOrdersPaid { get; set; }
        public bool MarkOrdersPaid_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.Fields.SyncRefunds")]
        public bool SyncRefunds { get; set; }
        public bool SyncRefunds_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.Fields.VoidCancelledOrders")]
        public bool VoidCancelledOrders { get; set; }
        public bool VoidCancelledOrders_OverrideForStore { get; set; }

        #endregion

        #region Notifications

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.Fields.AddInvoiceToOrderNotes")]
        public bool AddInvoiceToOrderNotes { get; set; }
        public bool AddInvoiceToOrderNotes_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.Fields.SendInvoiceEmail")]
        public bool SendInvoiceEmail { get; set; }
        public bool SendInvoiceEmail_OverrideForStore { get; set; }
        /// <summary>
        /// MessageTemplateId has no display resource and no override flag, unlike SendInvoiceEmail
        /// above it.
        /// </summary>
        public int MessageTemplateId { get; set; }

        #endregion

        #region Electronic invoicing

        /// <summary>
        /// CreateAsEInvoice, SendEInvoiceToSdi, VerifyEInvoiceXml and EInvoiceDryRun are
        /// independent bools, each with its own override flag. The model does not stop any
        /// combination, such as sending while dry run is on.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.Fields.CreateAsEInvoice")]
        public bool CreateAsEInvoice { get; set; }
        public bool CreateAsEInvoice_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.Fields.SendEInvoiceToSdi")]
        public bool SendEInvoiceToSdi { get; set; }
        public bool SendEInvoiceToSdi_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.Fields.VerifyEInvoiceXml")]
        public bool VerifyEInvoiceXml { get; set; }
        public bool VerifyEInvoiceXml_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.Fields.EInvoiceDryRun")]
        public bool EInvoiceDryRun { get; set; }
        public bool EInvoiceDryRun_OverrideForStore { get; set; }

        #endregion

        #region Logging

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.Fields.LogMode")]
        public int LogModeId { get; set; }
        public bool LogModeId_OverrideForStore { get; set; }
        public IList<SelectListItem> AvailableLogModes { get; set; }

        /// <summary>
        /// Unlike LogModeId, both LogRetentionDays and showDebugInfo lack an override flag, so the
        /// model holds one value for each whatever the store scope.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.Fields.LogRetentionDays")]
        public int LogRetentionDays { get; set; }

        /// <summary>
        /// The resource key repeats the property's lowercase spelling. The key is a separate string
        /// literal, so renaming the property leaves the key unchanged.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.Fields.showDebugInfo")]
        public bool showDebugInfo { get; set; }

        #endregion

        #region License

        /// <summary>
        /// None of the licence fields has an override flag. SerialNumber and StoreUrl carry display
        /// names, while LicenseStatus and TrialPeriodEnd do not.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.Fields.SerialNumber")]
        public string SerialNumber { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.Fields.StoreUrl")]
        public string StoreUrl { get; set; }

        public LicenseStatus LicenseStatus { get; set; }
        /// <summary>
        /// A string, unlike the nullable DateTime of LicenseExpireOn. Any date in it is
        /// preformatted text that this model never parses.
        /// </summary>
        public string TrialPeriodEnd { get; set; }

        #endregion
    }
}
