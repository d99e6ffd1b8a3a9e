using System;
using System.Linq;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.FattureInCloud.Domain;
using MelveVo.Plugin.Misc.FattureInCloud.Services;
using MelveVo.Plugin.Misc.FattureInCloud.Settings;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Tax;
using Nop.Core.Domain.Vendors;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Shipping;
using Nop.Services.Stores;
using Nop.Services.Tax;
using Nop.Services.Vendors;
using System.Text.Json;
using Nop.Data;

namespace MelveVo.Plugin.Misc.FattureInCloud.Services
{
    public partial class FattureInCloudService : IFattureInCloudService
    {
        #region Send customer notification

        public async Task<(string error, bool success)> SendCustomerNotificationAsync(Order order, FicOrderSync record, string pdfPath, string fileName)
        {
            var store = await _storeService.GetStoreByIdAsync(order.StoreId);
            var notificationTemplates = await _messageTemplateService.GetMessageTemplatesByNameAsync(
                FattureInCloudDefaults.InvoiceCreatedCustomerNotificationMessageTemplateName,
                order.StoreId);
            var notificationTemplate = notificationTemplates.FirstOrDefault();

            if (notificationTemplate == null)
                return ("Customer notification message template not found.", true);

            if (!notificationTemplate.IsActive)
                return ("Customer notification message template is disabled.", true);

            var billingAddress = await _addressService.GetAddressByIdAsync(order.BillingAddressId);
            var customerEmail = billingAddress?.Email;

            if (string.IsNullOrWhiteSpace(customerEmail))
            {
                var customer = await _customerService.GetCustomerByIdAsync(order.CustomerId);
                customerEmail = customer?.Email;
            }

            if (string.IsNullOrWhiteSpace(customerEmail))
                return ("Unable to send customer notification: missing recipient email.", false);

            var languageId = order.CustomerLanguageId;
            var language = await _languageService.GetLanguageByIdAsync(languageId);
            if (language == null || !language.Published)
            {
                language = (await _languageService.GetAllLanguagesAsync(storeId: order.StoreId)).FirstOrDefault();
            }

            var langId = language?.Id ?? 0;

            var newEmailAccountId = await _localizationService.GetLocalizedAsync(notificationTemplate,
                messageTemplate => messageTemplate.EmailAccountId, langId);

            var emailAccount = await _emailAccountService.GetEmailAccountByIdAsync(newEmailAccountId);
            if (emailAccount == null)
                emailAccount = await _emailAccountService.GetEmailAccountByIdAsync(_emailAccountSettings.DefaultEmailAccountId);

            if (emailAccount == null)
                emailAccount = (await _emailAccountService.GetAllEmailAccountsAsync()).FirstOrDefault();

            if (emailAccount == null)
                return ("Unable to send customer notification: no email account configured.", true);

            var tokens = new List<Token>();
            await _messageTokenProvider.AddStoreTokensAsync(tokens, store, emailAccount, langId);
            await _messageTokenProvider.AddOrderTokensAsync(tokens, order, langId);
            await _messageTokenProvider.AddCustomerTokensAsync(tokens, order.CustomerId);
            
            tokens.Add(new Token("FIC.InvoiceNumber", GetDocumentNumber(record)));
            tokens.Add(new Token("FIC.InvoiceTotal", record.DocumentTotal.ToString("F2")));

            var toName = $"{billingAddress?.FirstName} {billingAddress?.LastName}".Trim();

            await _workflowMessageService.SendNotificationAsync(
                notificationTemplate,
                emailAccount,
                langId,
                tokens,
                customerEmail,
                toName,
                attachmentFilePath: pdfPath,
                attachmentFileName: fileName);

            return (null, false);
        }

        #endregion
    }
}
