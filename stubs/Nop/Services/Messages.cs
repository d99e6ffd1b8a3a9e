// Stand-in for nopCommerce (not the real framework): email accounts, message templates, tokens, the email queue and notifications.
using System.Globalization;
using System.Net;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Data;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Logging;

namespace Nop.Services.Messages;

public class Token(string key, object value)
{
    public string Key { get; } = key;
    public object Value { get; } = value;

    public override string ToString() => $"{Key}: {Value}";
}

public interface IEmailAccountService
{
    Task<IList<EmailAccount>> GetAllEmailAccountsAsync();
    Task<EmailAccount> GetEmailAccountByIdAsync(int emailAccountId);
}

public interface IMessageTemplateService
{
    Task<IList<MessageTemplate>> GetMessageTemplatesByNameAsync(string messageTemplateName, int? storeId = null);
    Task InsertMessageTemplateAsync(MessageTemplate messageTemplate);
    Task DeleteMessageTemplateAsync(MessageTemplate messageTemplate);
}

public interface IMessageTokenProvider
{
    Task AddOrderTokensAsync(IList<Token> tokens, Order order, int languageId);
    Task AddCustomerTokensAsync(IList<Token> tokens, int customerId);
    Task AddStoreTokensAsync(IList<Token> tokens, Store store, EmailAccount emailAccount, int languageId);
}

public interface IWorkflowMessageService
{
    Task<int> SendNotificationAsync(MessageTemplate messageTemplate, EmailAccount emailAccount, int languageId, IList<Token> tokens,
        string toEmailAddress, string toName, string attachmentFilePath = null, string attachmentFileName = null);
}

public interface INotificationService
{
    void SuccessNotification(string message, bool encode = true);
    void WarningNotification(string message, bool encode = true);
    void ErrorNotification(string message, bool encode = true);
    Task ErrorNotificationAsync(Exception exception, bool logException = true);
}

public class EmailAccountService(IRepository<EmailAccount> emailAccountRepository) : IEmailAccountService
{
    public async Task<IList<EmailAccount>> GetAllEmailAccountsAsync() =>
        await emailAccountRepository.Table.OrderBy(account => account.Id).ToListAsync();

    public Task<EmailAccount> GetEmailAccountByIdAsync(int emailAccountId) => emailAccountRepository.GetByIdAsync(emailAccountId);
}

// Templates are not mapped to stores in the stand-in: a template limited to stores is limited to none of them.
public class MessageTemplateService(IRepository<MessageTemplate> messageTemplateRepository) : IMessageTemplateService
{
    public async Task<IList<MessageTemplate>> GetMessageTemplatesByNameAsync(string messageTemplateName, int? storeId = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(messageTemplateName);

        var anyStore = (storeId ?? 0) == 0;
        return await messageTemplateRepository.Table
            .Where(template => template.Name == messageTemplateName && (anyStore || !template.LimitedToStores))
            .OrderBy(template => template.Id)
            .ToListAsync();
    }


    public Task InsertMessageTemplateAsync(MessageTemplate messageTemplate) => messageTemplateRepository.InsertAsync(messageTemplate);

    public Task DeleteMessageTemplateAsync(MessageTemplate messageTemplate) => messageTemplateRepository.DeleteAsync(messageTemplate);
}

public class MessageTokenProvider(IAddressService addressService, ICustomerService customerService,
    ILanguageService languageService, IDateTimeHelper dateTimeHelper) : IMessageTokenProvider
{
    private async Task<CultureInfo> CultureAsync(int languageId)
    {
        var culture = (await languageService.GetLanguageByIdAsync(languageId))?.LanguageCulture;
        return string.IsNullOrEmpty(culture) ? CultureInfo.InvariantCulture : CultureInfo.GetCultureInfo(culture);
    }

    public async Task AddOrderTokensAsync(IList<Token> tokens, Order order, int languageId)
    {
        var culture = await CultureAsync(languageId);
        var billingAddress = await addressService.GetAddressByIdAsync(order.BillingAddressId);
        var createdOn = await dateTimeHelper.ConvertToUserTimeAsync(order.CreatedOnUtc, DateTimeKind.Utc);

        // Only these five order tokens exist here; nopCommerce adds many more, such as the
        // addresses and the product table.
        tokens.Add(new Token("Order.OrderNumber", order.CustomOrderNumber));
        tokens.Add(new Token("Order.CustomerEmail", billingAddress?.Email));
        tokens.Add(new Token("Order.CustomerFullName", $"{billingAddress?.FirstName} {billingAddress?.LastName}".Trim()));
        // The total is a plain number with no currency symbol, e.g. 1234.5 gives "1,234.50" under
        // en-US; nopCommerce formats it as a price in the order's currency.
        tokens.Add(new Token("Order.OrderTotal", order.OrderTotal.ToString("N2", culture)));
        tokens.Add(new Token("Order.CreatedOn", createdOn.ToString("D", culture)));
    }

    public async Task AddCustomerTokensAsync(IList<Token> tokens, int customerId)
    {
        var customer = await customerService.GetCustomerByIdAsync(customerId);
        var fullName = $"{customer?.FirstName} {customer?.LastName}".Trim();

        tokens.Add(new Token("Customer.Email", customer?.Email));
        tokens.Add(new Token("Customer.FullName", fullName));
    }

    /// <summary>
    /// languageId is ignored, the store name is not localized and no company or social-network
    /// tokens are added, unlike nopCommerce.
    /// </summary>
    public Task AddStoreTokensAsync(IList<Token> tokens, Store store, EmailAccount emailAccount, int languageId)
    {
        tokens.Add(new Token("Store.Name", store?.Name));
        tokens.Add(new Token("Store.URL", store?.Url));
        tokens.Add(new Token("Store.Email", emailAccount?.Email));
        return Task.CompletedTask;
    }
}

/// <summary>Fills the template (localized subject/body, %Token% placeholders) and queues the email; returns the queued email id.</summary>
public class WorkflowMessageService(ILocalizationService localizationService, IRepository<QueuedEmail> queuedEmailRepository) : IWorkflowMessageService
{
    /// <summary>
    /// Values go in as they are, never HTML-encoded, and keys match with case; nopCommerce encodes
    /// values in the body and can match without case.
    /// </summary>
    private static string Replace(string text, IList<Token> tokens) => tokens.Aggregate(text ?? string.Empty,
        (current, token) => current.Replace($"%{token.Key}%", Convert.ToString(token.Value, CultureInfo.InvariantCulture), StringComparison.Ordinal));

    public async Task<int> SendNotificationAsync(MessageTemplate messageTemplate, EmailAccount emailAccount, int languageId, IList<Token> tokens,
        string toEmailAddress, string toName, string attachmentFilePath = null, string attachmentFileName = null)
    {
        ArgumentNullException.ThrowIfNull(messageTemplate);
        ArgumentNullException.ThrowIfNull(emailAccount);

        tokens ??= [];
        // The template's BCC addresses, send delay and attached download are not carried over, and
        // no priority is set, unlike nopCommerce.
        var email = new QueuedEmail
        {
            From = emailAccount.Email,
            FromName = emailAccount.DisplayName,
            To = toEmailAddress,
            ToName = toName,
            Subject = Replace(await localizationService.GetLocalizedAsync(messageTemplate, template => template.Subject, languageId), tokens),
            Body = Replace(await localizationService.GetLocalizedAsync(messageTemplate, template => template.Body, languageId), tokens),
            AttachmentFilePath = attachmentFilePath,
            AttachmentFileName = attachmentFileName,
            EmailAccountId = emailAccount.Id,
            CreatedOnUtc = DateTime.UtcNow
        };

        await queuedEmailRepository.InsertAsync(email);
        return email.Id;
    }
}

public enum NotifyType
{
    Success,
    Error,
    Warning
}

public class NotifyData
{
    public NotifyType Type { get; set; }
    public string Message { get; set; }
}

/// <summary>
/// Keeps notifications in the request's TempData (key "NopNotifications", JSON) so that a layout can show them after a redirect.
/// Without a request (or without MVC's TempData) they are dropped.
/// </summary>
public class NotificationService(IHttpContextAccessor httpContextAccessor, ILogger logger) : INotificationService
{
    public const string TempDataKey = "NopNotifications";

    /// <summary>Takes the pending notifications out of TempData (for a layout or a view component).</summary>
    public static IList<NotifyData> ReadNotifications(ITempDataDictionary tempData)
    {
        return tempData?[TempDataKey] is string json ? JsonSerializer.Deserialize<List<NotifyData>>(json) : [];
    }

    private void Add(NotifyType type, string message, bool encode)
    {
        var httpContext = httpContextAccessor.HttpContext;
        var tempDataFactory = httpContext?.RequestServices.GetService<ITempDataDictionaryFactory>();
        if (tempDataFactory == null)
            return;

        var tempData = tempDataFactory.GetTempData(httpContext);
        var notifications = tempData.Peek(TempDataKey) is string json ? JsonSerializer.Deserialize<List<NotifyData>>(json) : [];
        notifications.Add(new NotifyData { Type = type, Message = encode ? WebUtility.HtmlEncode(message) : message });
        tempData[TempDataKey] = JsonSerializer.Serialize(notifications);
    }

    public void SuccessNotification(string message, bool encode = true) => Add(NotifyType.Success, message, encode);

    public void WarningNotification(string message, bool encode = true) => Add(NotifyType.Warning, message, encode);

    public void ErrorNotification(string message, bool encode = true) => Add(NotifyType.Error, message, encode);

    public async Task ErrorNotificationAsync(Exception exception, bool logException = true)
    {
        if (exception == null)
            return;

        if (logException)
            await logger.ErrorAsync(exception.Message, exception);

        ErrorNotification(exception.Message);
    }
}
