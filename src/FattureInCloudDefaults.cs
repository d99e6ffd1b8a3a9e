using System;
using System.Collections.Generic;

namespace MelveVo.Plugin.Misc.FattureInCloud
{
    /// <summary>
    /// Compile-time constants shared by the whole plugin. Endpoint paths are relative to <see cref="ApiBaseUrl"/>.
    /// </summary>
    public static class FattureInCloudDefaults
    {
        /// <summary>Scheduled task type poking the hourly export.</summary>
        public const string TaskType = "MelveVo.Plugin.Misc.FattureInCloud.FattureInCloudTask";

        /// <summary>Scheduled task name.</summary>
        public const string TaskName = "Fatture in Cloud (export orders)";

        /// <summary>environment variable that points the plugin at another API host, e.g. a local replacement</summary>
        public const string ApiBaseUrlVariable = "FIC_API_URL";

        /// <summary>the API v2 base URL, unless <see cref="ApiBaseUrlVariable"/> names another</summary>
        public static string ApiBaseUrl => (Environment.GetEnvironmentVariable(ApiBaseUrlVariable) is { Length: > 0 } url ? url : "https://api-v2.fattureincloud.it").TrimEnd('/');

        /// <summary>OAuth 2.0 authorization endpoint.</summary>
        public static string OAuthAuthorizeUrl => ApiBaseUrl + "/oauth/authorize";

        /// <summary>OAuth 2.0 token endpoint.</summary>
        public static string OAuthTokenUrl => ApiBaseUrl + "/oauth/token";

        /// <summary>route, relative to the store location, of the OAuth redirect target</summary>
        public const string OAuthCallbackRoute = "Admin/FattureInCloudSettings/OAuthCallback";

        /// <summary>the space-separated scopes this plugin requests</summary>
        public const string OAuthScopes = "situation:r settings:r entity.clients:a products:a issued_documents.invoices:a issued_documents.credit_notes:a issued_documents.receipts:a";

        /// <summary>URL of the service's web application</summary>
        public const string AppUrl = "https://secure.fattureincloud.it/";

        /// <summary>User-Agent header value</summary>
        public const string UserAgent = "MelveVo-nopCommerce-FattureInCloud/1.00";

        /// <summary>per-request HTTP timeout</summary>
        public const int RequestTimeoutSeconds = 60;

        /// <summary>total attempts per API request (1 initial + up to 3 retries)</summary>
        public const int MaxAttemptsPerRequest = 4;

        /// <summary>stop a run when fewer than this many requests are left in the hourly window</summary>
        public const int HourlyRemainingFloor = 20;

        /// <summary>validity window of a pending OAuth state token</summary>
        public const int OAuthStateMinutes = 10;

        /// <summary>the currency exported</summary>
        public const string Currency = "EUR";

        /// <summary>fiscal timezone</summary>
        public const string TimeZoneId = "Europe/Rome";

        /// <summary>page size for the entity list calls</summary>
        public const int ListPageSize = 100;

        /// <summary>maximum number of lines in a document</summary>
        public const int MaxLineItems = 300;

        /// <summary>maximum nome length</summary>
        public const int MaxLineNameLength = 255;

        /// <summary>maximum descrizione length</summary>
        public const int MaxLineDescriptionLength = 2000;

        /// <summary>maximum oggetto_visibile length</summary>
        public const int MaxSubjectLength = 500;

        /// <summary>maximum note length</summary>
        public const int MaxNotesLength = 4000;

        /// <summary>maximum numero length</summary>
        public const int MaxNumberLength = 100;

        /// <summary>maximum numerazione length</summary>
        public const int MaxNumerationLength = 50;

        /// <summary>
        /// Length of the order marker.
        /// </summary>
        public const int MarkerLength = 64;

        /// <summary>nature for a zero-rate line</summary>
        public const string NaturaZeroRate = "N1";

        /// <summary>nature for a line under the forfettario regime</summary>
        public const string NaturaForfettario = "N2.2";

        /// <summary>nature for an intra-EU goods sale</summary>
        public const string NaturaIntraEuGoods = "N3.2";

        /// <summary>nature for an intra-EU services sale</summary>
        public const string NaturaIntraEuServices = "N2.1";

        /// <summary>nature for an export of goods</summary>
        public const string NaturaExportGoods = "N3.1";

        /// <summary>nature for an export of services</summary>
        public const string NaturaExportServices = "N2.1";

        /// <summary>how far back a run looks for orders carrying an unresolved upload marker</summary>
        public const int UploadRecoveryDays = 30;

        /// <summary>orders pulled per nop query page during the scan</summary>
        public const int ScanPageSize = 200;

        /// <summary>documents created per run</summary>
        public const int QueueBatchSize = 50;

        /// <summary>maximum stored length of an export log detail string</summary>
        public const int MaxLoggedDetailsLength = 100000;

        /// <summary>prefix of the order notes added by the plugin</summary>
        public const string OrderNotePrefix = "Fatture in Cloud.";

        /// <summary>lifetime of the list lookup cache</summary>
        public const int ListCacheMinutes = 60;

        /// <summary>
        /// how many days the payment-status check overlaps the previous run
        /// </summary>
        public const int StatusCheckOverlapDays = 1;

        /// <summary>
        /// how far back the payment-status check starts on its very first run
        /// </summary>
        public const int StatusCheckInitialDays = 30;

        /// <summary>maximum pages scanned by the payment-status check</summary>
        public const int StatusCheckMaxPages = 20;

        /// <summary>maximum pages scanned by a lookup</summary>
        public const int MaxLookupPages = 10;

        /// <summary>
        /// how many days marking a document as paid is retried
        /// </summary>
        public const int MarkPaidRetryDays = 7;

        /// <summary>
        /// cap on documents re-marked as paid per run
        /// </summary>
        public const int MarkPaidRetryBatchSize = 20;

        /// <summary>
        /// Message template name of the invoice email to the customer.
        /// </summary>
        public const string InvoiceEmailTemplateName = "MelveVo.FattureInCloud.InvoiceCustomerNotification";

        /// <summary>
        /// Folder, relative to the web root, for local copies of downloaded documents.
        /// </summary>
        public const string DocumentsFolder = "~/App_Data/MelveVo.FattureInCloud/";

        /// <summary>Admin page attribute names used by the toggle actions.</summary>
        public const string HideOrderBlockAttribute = "ZENDATRAFattureInCloudPage.HideOrderBlock";
        public const string HideSyncSearchBlockAttribute = "ZENDATRAFattureInCloudPage.HideSyncSearchBlock";
        public const string HideLogSearchBlockAttribute = "ZENDATRAFattureInCloudPage.HideLogSearchBlock";
        public const string AdminPageAttributePrefix = "ZENDATRAFattureInCloudPage";
        public const string StatusCheckSettingPrefix = "FattureInCloudSettings.LastStatusCheck.";

        /// <summary>setting name prefix for the plugin's own settings</summary>
        public const string LegacySettingPrefix = "FattureInCloudSettings.";

        /// <summary>
        /// OAuth state key names.
        /// </summary>
        public const string StateAccessToken = "AccessToken";

        public const string StateRefreshToken = "RefreshToken";
        public const string StateAccessTokenExpiresOnUtc = "AccessTokenExpiresOnUtc";
        public const string StateStatusCheckPrefix = "LastStatusCheck.";

        /// <summary>Max <c>Name</c> length on FattureInCloudState.</summary>
        public const int StateNameLength = 200;

        /// <summary>minimum spacing between any two calls to the API</summary>
        public static TimeSpan MinRequestInterval => TimeSpan.FromMilliseconds(1050.0);

        /// <summary>longest delay between two attempts of one request</summary>
        public static TimeSpan MaxRetryDelay => TimeSpan.FromSeconds(30);

        /// <summary>how long before expiry the access token is refreshed</summary>
        public static TimeSpan TokenRefreshMargin => TimeSpan.FromMinutes(15);

        /// <summary>how long a manual run waits</summary>
        public static TimeSpan ManualRunWait => TimeSpan.FromSeconds(60);

        /// <summary>
        /// Difference below which two amounts count as matching.
        /// </summary>
        public const decimal RoundingTolerance = 0.05m;

        /// <summary>
        /// Largest per-line adjustment tolerated.
        /// </summary>
        public const decimal MaxAdjustment = 1.00m;

        /// <summary>
        /// Amount above which the Italian imposta di bollo applies.
        /// </summary>
        public const decimal StampDutyThreshold = 77.47m;

        /// <summary>
        /// Codici natura that identify Italian stamp duty.
        /// </summary>
        public static IReadOnlyList<string> StampDutyNatures { get; } = new[] { "N1", "N2.2", "N3.3", "N3.4", "N2.1", "N3.1" };

        /// <summary>
        /// Payment codes for the electronic invoice.
        /// </summary>
        public static IReadOnlyList<(string Natura, string Code)> EInvoicePaymentCodes { get; } = new[]
        {
            ("TP01", "MP01")
        };

        /// <summary>display name of the plugin in notes and logs</summary>
        public const string PluginFriendlyName = "Fatture in Cloud";

        /// <summary>prefix of the messages written to the nopCommerce log</summary>
        public const string LogPrefix = "FattureInCloud:";

        /// <summary>
        /// Subject and body of the invoice email to the customer.
        /// </summary>
        public const string MESSAGE_TEMPLATE_SUBJECT = "%Store.Name%. Invoice %FIC.InvoiceNumber% for order #%Order.OrderNumber%";
        public const string MESSAGE_TEMPLATE_BODY = "<p>Hello %Customer.FullName%,</p><p>attached is the document %FIC.InvoiceNumber% (total %FIC.InvoiceTotal%) for your order #%Order.OrderNumber%.</p><p>%Store.Name%</p>";

        /// <summary>culture prefix of the languages that get the localized template (empty: all)</summary>
        public const string ALL_LOCALES = "";

        /// <summary>the plan that lacks what the plugin needs</summary>
        public const string ProfessionalCompanyPlan = "professional";

        /// <summary>date format of the admin messages</summary>
        public const string DateFormat = "dd/MM/yyyy";

        /// <summary>ei_data vat_kind (esigibilità IVA): immediate</summary>
        public const string EiVatKind = "I";

        /// <summary>text when the SdI gives no rejection reason</summary>
        public const string UnknownRejectionReason = "reason not given";

        /// <summary>raw e-invoice statuses (ei_status) of the API</summary>
        public static class EInvoiceStatus
        {
            public const string NotSent = "not_sent";
            public const string Sent = "sent";
        }

        /// <summary>texts of the e-invoice log entries</summary>
        public static class LogLog
        {
            public const string eInvNotReceived = "E-invoice not delivered";
            public const string eInvRejectedReason = "rejected by SdI:";
            public const string correctAndResend = "- correct the document on Fatture in Cloud and send it again.";
            public const string eInvNotSent = "not sent to SdI yet";
            public const string eInvSent = "sent to SdI.";
            public const string waitApprove = "Waiting for the SdI outcome.";
            public const string eInvChangedStatus = "SdI status changed";
            public const string nCrEInvNotReceived = "Credit note e-invoice not delivered";
            public const string nCrEInvRejectedReason = "credit note rejected by SdI:";
        }

        /// <summary>texts of the e-invoice order notes</summary>
        public static class OrderNote
        {
            public const string eInvReadyToBeSend = "E-invoice";
            public const string correctAndResend = "Correct it on Fatture in Cloud and send it again";
            public const string eInvSent = "sent to SdI.";
        }

        /// <summary>tokens of the document texts</summary>
        public static class Tokens
        {
            public const string DocumentNumber = "{DocumentNumber}";
        }

        /// <summary>downloaded document files</summary>
        public const string PdfContentType = "application/pdf";
        public const string PdfExtension = ".pdf";

        /// <summary>culture prefix of the Italian customers</summary>
        public const string ItalianLanguageCode = "it";

        /// <summary>customer order note that carries the document PDF, {0} is the document number</summary>
        public const string OrderNoteMessageFormatEn = "Your document {0} is attached.";
        public const string OrderNoteMessageFormatIt = "In allegato il documento {0}.";

        /// <summary>texts of the document delivery log</summary>
        public const string FormatLogSuccessMessage = "Document {0} of order {1} delivered";
        public const string FormatMessageSeparator = ", ";
        public const string OrderNoteAddedMessage = "PDF added to the order notes";
        public const string EmailMessage = "invoice email queued";
        public const string HttpResponseGetDocumentErrorField = "PDF download";
        public const string HttpResponseQueueErrorField = "Invoice email";

        /// <summary>views of the order widgets</summary>
        public const string OrderDetailsButtonsViewComponent = "~/Plugins/Misc.FattureInCloud/Views/Components/OrderDetailsButtons.cshtml";
        public const string OrderListButtonsViewComponent = "~/Plugins/Misc.FattureInCloud/Views/Components/OrderListButtons.cshtml";
        public const string OrderDetailsBlockViewComponent = "~/Plugins/Misc.FattureInCloud/Views/Components/OrderDetailsBlock.cshtml";

        /// <summary>delays between retries of a failed export</summary>
        public static TimeSpan[] RetryDelays { get; } = new[]
        {
            TimeSpan.FromMinutes(5),
            TimeSpan.FromMinutes(15),
            TimeSpan.FromMinutes(30),
            TimeSpan.FromHours(1),
            TimeSpan.FromHours(2),
            TimeSpan.FromHours(4),
            TimeSpan.FromHours(8),
            TimeSpan.FromHours(12),
            TimeSpan.FromHours(24)
        };
    }
}
