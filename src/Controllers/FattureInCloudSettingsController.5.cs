using System;
using System.Collections.Generic;
using System.Linq;
using MelveVo.Plugin.Misc.FattureInCloud.Domain;
using MelveVo.Plugin.Misc.FattureInCloud.Infrastructure;
using MelveVo.Plugin.Misc.FattureInCloud.Models;
using MelveVo.Plugin.Misc.FattureInCloud.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Services.Configuration;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;

namespace MelveVo.Plugin.Misc.FattureInCloud.Controllers;

public partial class FattureInCloudSettingsController : BaseAdminController
{
	private async System.Threading.Tasks.Task<bool> SaveSettingsAsync(int storeScope, ConfigurationModel model)
	{
		FattureInCloudSettings fattureInCloudSettings = await _settingService.LoadSettingAsync<FattureInCloudSettings>(storeScope);
		FicToken token = await _ficTokenService.GetTokenAsync(storeScope);
		string accessToken = token.AccessToken;
		string refreshToken = token.RefreshToken;
		DateTime? accessTokenExpiresOnUtc = token.AccessTokenExpiresOnUtc;
		fattureInCloudSettings.Enabled = model.Enabled;
		FicAuthMode authMode = ParseEnum<FicAuthMode>(model.AuthModeId, FicAuthMode.ManualToken);
		bool manualTokenChanged = !string.IsNullOrWhiteSpace(model.ManualAccessToken) && !string.Equals(model.ManualAccessToken.Trim(), fattureInCloudSettings.ManualAccessToken?.Trim(), StringComparison.Ordinal);
		bool credentialsChanged = !string.Equals(model.ClientId?.Trim() ?? string.Empty, fattureInCloudSettings.ClientId?.Trim() ?? string.Empty, StringComparison.Ordinal) || (!string.IsNullOrWhiteSpace(model.ClientSecret) && !string.Equals(model.ClientSecret.Trim(), fattureInCloudSettings.ClientSecret?.Trim(), StringComparison.Ordinal));
		bool authModeChanged = authMode != fattureInCloudSettings.AuthMode;
		bool companyChanged = model.CompanyId != fattureInCloudSettings.CompanyId;
		bool storeSpecificToken = storeScope > 0 && (manualTokenChanged || token.StoreId == storeScope);
		fattureInCloudSettings.AuthMode = authMode;
		if (!string.IsNullOrWhiteSpace(model.ManualAccessToken))
		{
			fattureInCloudSettings.ManualAccessToken = model.ManualAccessToken.Trim();
		}
		fattureInCloudSettings.ClientId = model.ClientId?.Trim() ?? string.Empty;
		if (!string.IsNullOrWhiteSpace(model.ClientSecret))
		{
			fattureInCloudSettings.ClientSecret = model.ClientSecret.Trim();
		}
		fattureInCloudSettings.CompanyId = Math.Max(0, model.CompanyId);
		bool tokenReset = false;
		if (authMode == FicAuthMode.ManualToken)
		{
			if (manualTokenChanged || (authModeChanged && !string.IsNullOrWhiteSpace(fattureInCloudSettings.ManualAccessToken)))
			{
				accessToken = fattureInCloudSettings.ManualAccessToken?.Trim() ?? string.Empty;
				refreshToken = string.Empty;
				accessTokenExpiresOnUtc = null;
				if (manualTokenChanged)
				{
					fattureInCloudSettings.CompanyId = 0;
				}
				tokenReset = true;
			}
		}
		else if (credentialsChanged || authModeChanged)
		{
			accessToken = string.Empty;
			refreshToken = string.Empty;
			accessTokenExpiresOnUtc = null;
			fattureInCloudSettings.CompanyId = 0;
			tokenReset = true;
		}
		fattureInCloudSettings.DocumentType = ParseEnum<DocumentType>(model.DocumentTypeId, DocumentType.Invoice);
		fattureInCloudSettings.ExportTrigger = ParseEnum<ExportTrigger>(model.ExportTriggerId, ExportTrigger.OrderPaid);
		fattureInCloudSettings.ExportFromDateUtc = model.ExportFromDateUtc;
		fattureInCloudSettings.ExcludedPaymentMethods = string.Join(", ", (model.SelectedExcludedPaymentMethods ?? new List<string>()).Where((string systemName) => !string.IsNullOrWhiteSpace(systemName)).Select((string systemName) => systemName.Trim()).Distinct(StringComparer.InvariantCultureIgnoreCase));
		fattureInCloudSettings.SkipZeroTotalOrders = model.SkipZeroTotalOrders;
		fattureInCloudSettings.MaxUploadAttempts = Math.Clamp(model.MaxUploadAttempts, 1, 100);
		fattureInCloudSettings.Numeration = CommonHelper.EnsureMaximumLength(model.Numeration?.Trim() ?? string.Empty, 50);
		fattureInCloudSettings.InvoiceDateSource = ParseEnum<InvoiceDateSource>(model.InvoiceDateSourceId, InvoiceDateSource.ExportDate);
		fattureInCloudSettings.TaxMode = ParseEnum<TaxMode>(model.TaxModeId, TaxMode.Auto);
		fattureInCloudSettings.DocumentLanguage = ParseEnum<DocumentLanguage>(model.DocumentLanguageId, DocumentLanguage.Italian);
		fattureInCloudSettings.TemplateId = Math.Max(0, model.TemplateId);
		fattureInCloudSettings.VisibleSubject = CommonHelper.EnsureMaximumLength(model.VisibleSubject?.Trim() ?? string.Empty, 500);
		fattureInCloudSettings.DocumentNotes = model.DocumentNotes?.Trim() ?? string.Empty;
		fattureInCloudSettings.UnitName = CommonHelper.EnsureMaximumLength(model.UnitName?.Trim() ?? string.Empty, 50);
		fattureInCloudSettings.PaymentTermDays = Math.Clamp(model.PaymentTermDays, 0, 365);
		fattureInCloudSettings.VerifyTotals = model.VerifyTotals;
		fattureInCloudSettings.ClientMode = ParseEnum<ClientMode>(model.ClientModeId, ClientMode.PerCustomer);
		fattureInCloudSettings.UseCompanyAsClient = model.UseCompanyAsClient;
		fattureInCloudSettings.TaxCodeAttributeName = model.TaxCodeAttributeName?.Trim() ?? string.Empty;
		fattureInCloudSettings.PecAttributeName = model.PecAttributeName?.Trim() ?? string.Empty;
		fattureInCloudSettings.SdiCodeAttributeName = model.SdiCodeAttributeName?.Trim() ?? string.Empty;
		fattureInCloudSettings.ItemSyncMode = ParseEnum<ItemSyncMode>(model.ItemSyncModeId, ItemSyncMode.CustomLines);
		fattureInCloudSettings.ProductKey = ParseEnum<ProductKey>(model.ProductKeyId, ProductKey.Sku);
		fattureInCloudSettings.TaxRegime = ParseEnum<TaxRegime>(model.TaxRegimeId, TaxRegime.Ordinary);
		fattureInCloudSettings.SalesType = ParseEnum<SalesType>(model.SalesTypeId, SalesType.Goods);
		fattureInCloudSettings.ZeroRateVatTypeId = Math.Max(0, model.ZeroRateVatTypeId);
		fattureInCloudSettings.ForfettarioVatTypeId = Math.Max(0, model.ForfettarioVatTypeId);
		fattureInCloudSettings.IntraEuGoodsVatTypeId = Math.Max(0, model.IntraEuGoodsVatTypeId);
		fattureInCloudSettings.IntraEuServicesVatTypeId = Math.Max(0, model.IntraEuServicesVatTypeId);
		fattureInCloudSettings.ExportGoodsVatTypeId = Math.Max(0, model.ExportGoodsVatTypeId);
		fattureInCloudSettings.ExportServicesVatTypeId = Math.Max(0, model.ExportServicesVatTypeId);
		fattureInCloudSettings.ApplyStampDuty = model.ApplyStampDuty;
		fattureInCloudSettings.StampDutyAmount = Math.Clamp(Math.Round(model.StampDutyAmount, 2), 0m, 100m);
		fattureInCloudSettings.DefaultPaymentMethodId = Math.Max(0, model.DefaultPaymentMethodId);
		fattureInCloudSettings.DefaultPaymentAccountId = Math.Max(0, model.DefaultPaymentAccountId);
		fattureInCloudSettings.PaymentMethodMappings = model.PaymentMethodMappings?.Trim() ?? string.Empty;
		fattureInCloudSettings.EInvoicePaymentCode = (string.IsNullOrWhiteSpace(model.EInvoicePaymentCode) ? string.Empty : model.EInvoicePaymentCode.Trim().ToUpperInvariant());
		fattureInCloudSettings.MarkOrdersPaid = model.MarkOrdersPaid;
		fattureInCloudSettings.SyncRefunds = model.SyncRefunds;
		fattureInCloudSettings.VoidCancelledOrders = model.VoidCancelledOrders;
		fattureInCloudSettings.AddInvoiceToOrderNotes = model.AddInvoiceToOrderNotes;
		fattureInCloudSettings.SendInvoiceEmail = model.SendInvoiceEmail;
		fattureInCloudSettings.CreateAsEInvoice = model.CreateAsEInvoice;
		fattureInCloudSettings.SendEInvoiceToSdi = model.SendEInvoiceToSdi;
		fattureInCloudSettings.VerifyEInvoiceXml = model.VerifyEInvoiceXml;
		fattureInCloudSettings.EInvoiceDryRun = model.EInvoiceDryRun;
		fattureInCloudSettings.LogMode = ParseEnum<IntegrationLogMode>(model.LogModeId, IntegrationLogMode.All);
		fattureInCloudSettings.LogRetentionDays = Math.Max(0, model.LogRetentionDays);
		fattureInCloudSettings.showDebugInfo = model.showDebugInfo;
		fattureInCloudSettings.SerialNumber = model.SerialNumber?.Trim() ?? string.Empty;
		await _settingService.SaveSettingAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.LogRetentionDays);
		await _settingService.SaveSettingAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.showDebugInfo);
		await _settingService.SaveSettingAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.SerialNumber);
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.Enabled, model.Enabled_OverrideForStore, storeScope);
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.AuthMode, model.AuthModeId_OverrideForStore || storeSpecificToken, storeScope);
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.ManualAccessToken, model.ManualAccessToken_OverrideForStore || storeSpecificToken, storeScope);
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.ClientId, model.ClientId_OverrideForStore || storeSpecificToken, storeScope);
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.ClientSecret, model.ClientSecret_OverrideForStore || storeSpecificToken, storeScope);
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.CompanyId, model.CompanyId_OverrideForStore || storeSpecificToken, storeScope);
		if ((tokenReset || storeScope == 0) || storeSpecificToken)
		{
			if ((storeScope == 0) || storeSpecificToken)
			{
				await _ficTokenService.SaveTokenAsync(storeScope, accessToken, refreshToken, accessTokenExpiresOnUtc);
			}
			else
			{
				await _ficTokenService.DeleteTokenAsync(storeScope);
			}
		}
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.DocumentType, model.DocumentTypeId_OverrideForStore, storeScope);
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.ExportTrigger, model.ExportTriggerId_OverrideForStore, storeScope);
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.ExportFromDateUtc, model.ExportFromDateUtc_OverrideForStore, storeScope);
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.ExcludedPaymentMethods, model.ExcludedPaymentMethods_OverrideForStore, storeScope);
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.SkipZeroTotalOrders, model.SkipZeroTotalOrders_OverrideForStore, storeScope);
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.MaxUploadAttempts, model.MaxUploadAttempts_OverrideForStore, storeScope);
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.Numeration, model.Numeration_OverrideForStore, storeScope);
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.InvoiceDateSource, model.InvoiceDateSourceId_OverrideForStore, storeScope);
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.TaxMode, model.TaxModeId_OverrideForStore, storeScope);
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.DocumentLanguage, model.DocumentLanguageId_OverrideForStore, storeScope);
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.TemplateId, model.TemplateId_OverrideForStore, storeScope);
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.VisibleSubject, model.VisibleSubject_OverrideForStore, storeScope);
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.DocumentNotes, model.DocumentNotes_OverrideForStore, storeScope);
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.UnitName, model.UnitName_OverrideForStore, storeScope);
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.PaymentTermDays, model.PaymentTermDays_OverrideForStore, storeScope);
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.VerifyTotals, model.VerifyTotals_OverrideForStore, storeScope);
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.ClientMode, model.ClientModeId_OverrideForStore, storeScope);
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.UseCompanyAsClient, model.UseCompanyAsClient_OverrideForStore, storeScope);
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.TaxCodeAttributeName, model.TaxCodeAttributeName_OverrideForStore, storeScope);
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.PecAttributeName, model.PecAttributeName_OverrideForStore, storeScope);
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.SdiCodeAttributeName, model.SdiCodeAttributeName_OverrideForStore, storeScope);
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.ItemSyncMode, model.ItemSyncModeId_OverrideForStore, storeScope);
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.ProductKey, model.ProductKeyId_OverrideForStore, storeScope);
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.TaxRegime, model.TaxRegimeId_OverrideForStore, storeScope);
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.SalesType, model.SalesTypeId_OverrideForStore, storeScope);
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.ZeroRateVatTypeId, model.ZeroRateVatTypeId_OverrideForStore, storeScope);
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.ForfettarioVatTypeId, model.ForfettarioVatTypeId_OverrideForStore, storeScope);
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.IntraEuGoodsVatTypeId, model.IntraEuGoodsVatTypeId_OverrideForStore, storeScope);
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.IntraEuServicesVatTypeId, model.IntraEuServicesVatTypeId_OverrideForStore, storeScope);
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.ExportGoodsVatTypeId, model.ExportGoodsVatTypeId_OverrideForStore, storeScope);
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.ExportServicesVatTypeId, model.ExportServicesVatTypeId_OverrideForStore, storeScope);
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.ApplyStampDuty, model.ApplyStampDuty_OverrideForStore, storeScope);
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.StampDutyAmount, model.StampDutyAmount_OverrideForStore, storeScope);
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.DefaultPaymentMethodId, model.DefaultPaymentMethodId_OverrideForStore, storeScope);
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.DefaultPaymentAccountId, model.DefaultPaymentAccountId_OverrideForStore, storeScope);
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.PaymentMethodMappings, model.PaymentMethodMappings_OverrideForStore, storeScope);
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.EInvoicePaymentCode, model.EInvoicePaymentCode_OverrideForStore, storeScope);
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.MarkOrdersPaid, model.MarkOrdersPaid_OverrideForStore, storeScope);
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.SyncRefunds, model.SyncRefunds_OverrideForStore, storeScope);
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.VoidCancelledOrders, model.VoidCancelledOrders_OverrideForStore, storeScope);
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.AddInvoiceToOrderNotes, model.AddInvoiceToOrderNotes_OverrideForStore, storeScope);
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.SendInvoiceEmail, model.SendInvoiceEmail_OverrideForStore, storeScope);
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.CreateAsEInvoice, model.CreateAsEInvoice_OverrideForStore, storeScope);
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.SendEInvoiceToSdi, model.SendEInvoiceToSdi_OverrideForStore, storeScope);
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.VerifyEInvoiceXml, model.VerifyEInvoiceXml_OverrideForStore, storeScope);
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.EInvoiceDryRun, model.EInvoiceDryRun_OverrideForStore, storeScope);
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.LogMode, model.LogModeId_OverrideForStore, storeScope);
		await _settingService.ClearCacheAsync();
		await _staticCacheManager.RemoveAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey);
		if (tokenReset || companyChanged)
		{
			await _ficApiService.ClearCacheAsync();
		}
		return tokenReset && !string.IsNullOrWhiteSpace(accessToken) || companyChanged && fattureInCloudSettings.CompanyId > 0;
	}
}
