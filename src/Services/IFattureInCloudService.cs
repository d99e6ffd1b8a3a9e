using MelveVo.Plugin.Misc.FattureInCloud.Api;
using MelveVo.Plugin.Misc.FattureInCloud.Domain;

using Nop.Core.Domain.Orders;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Misc.FattureInCloud.Services
{
    /// <summary>
    /// Main plugin facade used by controllers, schedule tasks and NOP events.
    /// </summary>
    public interface IFattureInCloudService
    {
        /// <summary>
        /// Checks whether connection and required settings are available for a store scope.
        /// </summary>
        /// <param name="settings">Plugin settings.</param>
        /// <param name="storeId">Store identifier.</param>
        Task<bool> IsEnabledAndConfiguredAsync(FattureInCloudSettings settings, int storeId);

        /// <summary>
        /// Returns whether the store scope has usable Fatture in Cloud credentials.
        /// </summary>
        /// <param name="settings">Plugin settings.</param>
        /// <param name="storeId">Store identifier.</param>
        Task<bool> IsConnectedAsync(FattureInCloudSettings settings, int storeId);

        /// <summary>
        /// Returns the local connection row for a store scope.
        /// </summary>
        /// <param name="settings">Plugin settings.</param>
        /// <param name="storeId">Store identifier.</param>
        Task<FicConnection> GetConnectionAsync(FattureInCloudSettings settings, int storeId);

        /// <summary>
        /// Gets the OAuth redirect URL that Fatture in Cloud must use for this NOP installation.
        /// </summary>
        string GetRedirectUrl();

        /// <summary>
        /// Creates the OAuth authorization URL for a store scope.
        /// </summary>
        /// <param name="storeScope">Current store scope. Administration uses 0.</param>
        Task<(string Url, string Error)> GetAuthorizationUrlAsync(int storeScope);

        /// <summary>
        /// Completes the OAuth code flow received by the public callback.
        /// </summary>
        /// <param name="code">OAuth code.</param>
        /// <param name="state">Opaque state returned by FIC.</param>
        /// <returns>Whether the callback succeeded, the error message and whether the operator should be redirected to configuration.</returns>
        Task<(bool Success, string Error, bool RedirectToConfiguration)> CompleteOAuthAsync(string code, string state);

        /// <summary>
        /// Tests credentials by calling Fatture in Cloud with the current request/store scope.
        /// </summary>
        /// <param name="storeScope">Current store scope.</param>
        Task<(FicCompany Company, FicCompanyInfo CompanyInfo, string Error)> TestConnectionAsync(int storeScope);

        /// <summary>
        /// Clears local credentials for a store scope.
        /// </summary>
        /// <param name="storeScope">Current store scope.</param>
        Task<(bool Success, string Error)> DisconnectAsync(int storeScope);

        /// <summary>
        /// Retrieves companies with the supplied credentials without requiring a saved connection.
        /// </summary>
        Task<(IList<FicCompany> Companies, string Error)> GetCompaniesAsync(FattureInCloudSettings settings, int storeId);

        /// <summary>
        /// Retrieves the FIC VAT types for the admin helper.
        /// </summary>
        /// <param name="settings">Current settings.</param>
        /// <param name="storeId">Current store scope.</param>
        Task<(IList<FicVatType> VatTypes, string Error)> GetVatTypesAsync(FattureInCloudSettings settings, int storeId);

        /// <summary>
        /// Retrieves the FIC payment methods for the admin helper.
        /// </summary>
        /// <param name="settings">Current settings.</param>
        /// <param name="storeId">Current store scope.</param>
        Task<(IList<FicPaymentMethod> PaymentMethods, string Error)> GetPaymentMethodsAsync(FattureInCloudSettings settings, int storeId);

        /// <summary>
        /// Retrieves the FIC payment accounts for the admin helper.
        /// </summary>
        /// <param name="settings">Current settings.</param>
        /// <param name="storeId">Current store scope.</param>
        Task<(IList<FicPaymentAccount> PaymentAccounts, string Error)> GetPaymentAccountsAsync(FattureInCloudSettings settings, int storeId);

        /// <summary>
        /// Retrieves the FIC pre-create info.
        /// </summary>
        /// <param name="settings">Current settings.</param>
        /// <param name="storeId">Current store scope.</param>
        /// <param name="documentType">Document type (invoice or receipt).</param>
        Task<(FicPreCreateInfo PreCreateInfo, string Error)> GetPreCreateInfoAsync(FattureInCloudSettings settings, int storeId, string documentType);

        /// <summary>
        /// Clears local plugin caches.
        /// </summary>
        Task ClearCacheAsync();

        /// <summary>
        /// Runs the export workflow once.
        /// </summary>
        /// <param name="storeId">Optional store filter for manual execution.</param>
        /// <param name="waitForRun">True when the current HTTP request should wait for the outcome.</param>
        Task<FicRunResult> ExportOrdersAsync(int? storeId = null, bool waitForRun = false);

        /// <summary>
        /// Exports one order immediately and returns its operator-facing result without waiting for the scheduled task.
        /// </summary>
        /// <param name="orderId">Order identifier.</param>
        Task<(FicOrderSync Sync, FicUploadResult Result)> ExportOrderManuallyAsync(int orderId);

        /// <summary>
        /// Queues orders for export through the worker without uploading inside the web request.
        /// </summary>
        /// <param name="orderIds">Order identifiers.</param>
        /// <param name="source">Which code path queued the orders.</param>
        Task<(int Queued, int Failed)> QueueOrdersAsync(IList<int> orderIds, UploadSource source);

        /// <summary>
        /// Queues NOP orders that the plugin has no synchronization row for.
        /// </summary>
        /// <param name="storeId">Optional store filter.</param>
        /// <param name="createdFromUtc">Lower bound of the order creation UTC date.</param>
        /// <param name="createdToUtc">Upper bound of the order creation UTC date.</param>
        Task<(int Queued, int Failed)> QueueMissingOrdersAsync(int? storeId, DateTime createdFromUtc, DateTime createdToUtc);

        /// <summary>
        /// Refreshes one order status on Fatture in Cloud.
        /// </summary>
        /// <param name="orderId">Order identifier.</param>
        Task<(FicOrderSync Sync, string Error)> RefreshStatusManuallyAsync(int orderId);

        /// <summary>
        /// Handles NOP order-placed events.
        /// </summary>
        /// <param name="order">Placed order.</param>
        Task HandleOrderPlacedAsync(Order order);

        /// <summary>
        /// Handles NOP order-paid events.
        /// </summary>
        /// <param name="order">Paid order.</param>
        Task HandleOrderPaidAsync(Order order);

        /// <summary>
        /// Handles NOP order-shipped events.
        /// </summary>
        /// <param name="order">Shipped order.</param>
        Task HandleOrderShippedAsync(Order order);

        /// <summary>
        /// Handles NOP order-completed events.
        /// </summary>
        /// <param name="order">Completed order.</param>
        Task HandleOrderCompletedAsync(Order order);

        /// <summary>
        /// Manually synchronizes a refund with Fatture in Cloud as a credit note.
        /// </summary>
        /// <param name="refundId">Refund identifier.</param>
        Task<(FicRefundSync Sync, string Error)> SendRefundManuallyAsync(int refundId);

        /// <summary>
        /// Handles NOP order-refunded events.
        /// </summary>
        /// <param name="order">Refunded order.</param>
        /// <param name="amount">Refunded amount.</param>
        Task HandleOrderRefundedAsync(Order order, decimal amount);

        /// <summary>
        /// Handles NOP order-cancelled events.
        /// </summary>
        /// <param name="order">Cancelled order.</param>
        Task HandleOrderCancelledAsync(Order order);

        /// <summary>
        /// Downloads the exported invoice PDF for an order.
        /// </summary>
        /// <param name="orderId">Order identifier.</param>
        /// <returns>The PDF bytes, the file name and an error message.</returns>
        Task<(byte[] Content, string FileName, string Error)> GetInvoicePdfAsync(int orderId);

        /// <summary>
        /// Downloads the exported credit note PDF for a refund.
        /// </summary>
        /// <param name="refundId">Refund identifier.</param>
        /// <returns>The PDF bytes, the file name and an error message.</returns>
        Task<(byte[] Content, string FileName, string Error)> GetCreditNotePdfAsync(int refundId);

        /// <summary>
        /// Manually re-sends a previously exported document (invoice or receipt) to Fatture in Cloud.
        /// </summary>
        Task<(FicOrderSync Sync, string Error)> SendDocumentManuallyAsync(int orderId);

        /// <summary>
        /// Manually sends the electronic invoice of a previously exported Italian document to Electronic Invoicing (SdI).
        /// </summary>
        /// <param name="orderId">Order identifier.</param>
        /// <returns>The reloaded sync state and an error message.</returns>
        Task<(FicOrderSync Sync, string Error)> SendEInvoiceManuallyAsync(int orderId);

        /// <summary>
        /// Manually sends the electronic invoice of a refund credit note to Electronic Invoicing (SdI).
        /// </summary>
        /// <param name="refundId">Refund identifier.</param>
        /// <returns>The reloaded sync state and an error message.</returns>
        Task<(FicRefundSync Sync, string Error)> SendRefundEInvoiceManuallyAsync(int refundId);
    }
}
