namespace MelveVo.Plugin.Misc.FattureInCloud.Domain
{
    /// <summary>
    /// Defines how the plugin connects to Fatture in Cloud.
    /// </summary>
    public enum FicAuthMode
    {
        /// <summary>
        /// Connect with a manually copied Company ID and access token.
        /// </summary>
        ManualToken = 0,

        /// <summary>
        /// Connect through the Fatture in Cloud OAuth 2 authorization (callback completes the connection).
        /// </summary>
        OAuth = 10
    }

    /// <summary>
    /// Defines how the plugin chooses the gross or net price when syncing products.
    /// </summary>
    public enum TaxMode
    {
        /// <summary>
        /// Use the gross price when issuing B2C documents, net otherwise.
        /// </summary>
        Auto = 0,

        /// <summary>
        /// Always use the net (tax-exclusive) price.
        /// </summary>
        Net = 10,

        /// <summary>
        /// Always use the gross (tax-inclusive) price.
        /// </summary>
        Gross = 20
    }

    /// <summary>
    /// Defines the Fatture in Cloud sales type applied on business documents.
    /// </summary>
    public enum SalesType
    {
        /// <summary>
        /// Goods sales.
        /// </summary>
        Goods = 0,

        /// <summary>
        /// Services sales.
        /// </summary>
        Services = 10
    }

    /// <summary>
    /// Defines the VAT regime applied on issued documents.
    /// </summary>
    public enum TaxRegime
    {
        /// <summary>
        /// The store sells with an ordinary VAT regime: order rates are sent as-is.
        /// </summary>
        Ordinary = 0,

        /// <summary>
        /// The store sells under the Forfettario regime.
        /// </summary>
        Forfettario = 10
    }

    /// <summary>
    /// Defines which date Fatture in Cloud should use for invoice and credit note dates.
    /// </summary>
    public enum InvoiceDateSource
    {
        /// <summary>
        /// Use the NOP order creation date.
        /// </summary>
        OrderCreated = 0,

        /// <summary>
        /// Use the NOP order paid date when available, otherwise fall back to the order creation date.
        /// </summary>
        OrderPaid = 10,

        /// <summary>
        /// Use the local date when the order is exported to Fatture in Cloud.
        /// </summary>
        ExportDate = 20
    }

    /// <summary>
    /// Controls who is billed on the issued document.
    /// </summary>
    public enum ClientMode
    {
        /// <summary>
        /// Bill the billing address of the order on the same invoice.
        /// </summary>
        OneTime = 0,

        /// <summary>
        /// Reuse an existing Fatture in Cloud customer by e-mail, otherwise create it during order export.
        /// </summary>
        PerCustomer = 10
    }

    /// <summary>
    /// Controls whether issued documents are customer or company invoices.
    /// </summary>
    public enum DocumentType
    {
        /// <summary>
        /// Matches native Fatture in Cloud B2B invoices.
        /// </summary>
        Invoice = 0,

        /// <summary>
        /// Matches native Fatture in Cloud B2C customer invoices.
        /// </summary>
        Receipt = 10
    }

    /// <summary>
    /// Controls whether company invoices target private consumers, business buyers, or any buyer.
    /// </summary>
    public enum CustomerType
    {
        /// <summary>
        /// Documents are not filtered by customer type.
        /// </summary>
        Any = 0,

        /// <summary>
        /// Import only company invoices for business buyers.
        /// </summary>
        Business = 10,

        /// <summary>
        /// Import only company invoices for private consumers.
        /// </summary>
        Consumer = 20
    }

    /// <summary>
    /// Language of issued documents.
    /// </summary>
    public enum DocumentLanguage
    {
        /// <summary>
        /// Italian.
        /// </summary>
        Italian = 0,

        /// <summary>
        /// English.
        /// </summary>
        English = 10,

        /// <summary>
        /// Uses the NOP customer/order language when possible.
        /// </summary>
        CustomerLanguage = 20
    }

    /// <summary>
    /// Identifies the NOP attribute used to match an existing Fatture in Cloud product.
    /// </summary>
    public enum ProductKey
    {
        /// <summary>
        /// Match by NOP SKU and Fatture in Cloud product code.
        /// </summary>
        Sku = 0,

        /// <summary>
        /// Match by NOP product ID.
        /// </summary>
        Id = 10,

        /// <summary>
        /// Match by GTIN/barcode or Fatture in Cloud barcode.
        /// </summary>
        Gtin = 20,

        /// <summary>
        /// Match by manufacturer part number.
        /// </summary>
        ManufacturerPartNumber = 30
    }

    /// <summary>
    /// Controls how order lines use Fatture in Cloud products.
    /// </summary>
    public enum ItemSyncMode
    {
        /// <summary>
        /// Create invoice lines from the order data without product catalog lookups.
        /// </summary>
        CustomLines = 0,

        /// <summary>
        /// Link to existing Fatture in Cloud products when available; otherwise continue with custom lines.
        /// </summary>
        MatchExisting = 10,

        /// <summary>
        /// Link to existing products and create missing ones when FIC has enough valid data.
        /// </summary>
        MatchAndCreate = 20
    }

    /// <summary>
    /// Status of a synchronized Fatture in Cloud document row.
    /// </summary>
    public enum FicSyncStatus
    {
        /// <summary>
        /// Pending.
        /// </summary>
        Pending = 10,

        /// <summary>
        /// Uploaded.
        /// </summary>
        Uploaded = 20,

        /// <summary>
        /// Failed.
        /// </summary>
        Failed = 30,

        /// <summary>
        /// Abandoned.
        /// </summary>
        Abandoned = 40,

        /// <summary>
        /// Voided.
        /// </summary>
        Voided = 50,

        /// <summary>
        /// Skipped by a status filter or configuration.
        /// </summary>
        Skipped = 70
    }

    /// <summary>
    /// Tracks the Fatture in Cloud status of a synchronized NOP order.
    /// </summary>
    public enum FicDocumentStatus
    {
        /// <summary>
        /// No FIC document is tracked for the order.
        /// </summary>
        None = 0,

        /// <summary>
        /// Queued and waiting for outbound synchronization.
        /// </summary>
        Pending = 10,

        /// <summary>
        /// The document has been created on Fatture in Cloud.
        /// </summary>
        Sent = 20,

        /// <summary>
        /// The last synchronization attempt failed.
        /// </summary>
        Failed = 30,

        /// <summary>
        /// Synchronization was abandoned after the maximum number of attempts or after an unrecoverable error.
        /// </summary>
        Abandoned = 40,

        /// <summary>
        /// Synchronization was skipped by configuration or by the order status filter.
        /// </summary>
        Skipped = 70
    }

    /// <summary>
    /// Tracks the Electronic Invoicing (SdI) lifecycle of an order's Italian e-invoice.
    /// </summary>
    public enum FicEInvoiceStatus
    {
        /// <summary>
        /// No electronic invoice synchronization is tracked for the order.
        /// </summary>
        None = 0,

        /// <summary>
        /// The document exists on FIC but the e-invoice has not been created yet.
        /// </summary>
        NotCreated = 5,

        /// <summary>
        /// The e-invoice flag is set on the FIC document but the file has not been sent to SdI yet.
        /// </summary>
        NotSent = 10,

        /// <summary>
        /// The e-invoice has been sent to SdI and is awaiting the server response.
        /// </summary>
        Pending = 20,

        /// <summary>
        /// The e-invoice has been accepted by SdI.
        /// </summary>
        Accepted = 30,

        /// <summary>
        /// The e-invoice has been rejected by SdI.
        /// </summary>
        Rejected = 40,

        /// <summary>
        /// The e-invoice reported an unrecoverable failure.
        /// </summary>
        Failed = 50,

        /// <summary>
        /// The e-invoice has been abandoned.
        /// </summary>
        Abandoned = 60
    }

    /// <summary>
    /// Synchronization status values used by Fatture in Cloud refund rows.
    /// </summary>
    public enum FicRefundStatus
    {
        /// <summary>
        /// The refund is waiting for synchronization.
        /// </summary>
        Pending = 10,

        /// <summary>
        /// The refund has been successfully synchronized with Fatture in Cloud.
        /// </summary>
        Created = 20,

        /// <summary>
        /// The last synchronization attempt failed.
        /// </summary>
        Failed = 30,

        /// <summary>
        /// Synchronization was abandoned after the maximum number of attempts or after an unrecoverable error.
        /// </summary>
        Abandoned = 40,

        /// <summary>
        /// Synchronization was skipped by configuration or by the order status filter.
        /// </summary>
        Skipped = 70
    }

    /// <summary>
    /// Type of a Fatture in Cloud refund row.
    /// </summary>
    public enum FicRefundType
    {
        /// <summary>
        /// Representing a partial refund.
        /// </summary>
        Partial = 10,

        /// <summary>
        /// Representing a full refund.
        /// </summary>
        Full = 20,

        /// <summary>
        /// Representing an order void.
        /// </summary>
        Void = 30
    }

    /// <summary>
    /// Tracks which code path triggered an outbound synchronization attempt.
    /// </summary>
    public enum UploadSource
    {
        /// <summary>
        /// No source is recorded yet.
        /// </summary>
        None = 0,

        /// <summary>
        /// The recurring scheduled task ran an export.
        /// </summary>
        Scheduled = 10,

        /// <summary>
        /// Manual recovery from the NOP Admin.
        /// </summary>
        Manual = 20,

        /// <summary>
        /// Manual recovery applied to many orders at once.
        /// </summary>
        Bulk = 30,

        /// <summary>
        /// Triggered from NOP's order event pipeline.
        /// </summary>
        Event = 40
    }

    /// <summary>
    /// Events that can trigger a Fatture in Cloud export workflow.
    /// </summary>
    public enum ExportTrigger
    {
        /// <summary>
        /// Export only when triggered manually.
        /// </summary>
        Manual = 0,

        /// <summary>
        /// Export when the order reaches paid.
        /// </summary>
        OrderPaid = 10,

        /// <summary>
        /// Export when the order is placed.
        /// </summary>
        OrderPlaced = 20,

        /// <summary>
        /// Export when the order is shipped.
        /// </summary>
        OrderShipped = 30,

        /// <summary>
        /// Export when the order is completed.
        /// </summary>
        OrderCompleted = 40
    }

    /// <summary>
    /// Tracks the payment status on Fatture in Cloud for a synchronized NOP order.
    /// </summary>
    public enum FicPaymentStatus
    {
        /// <summary>
        /// The order has no Fatture in Cloud payment tracking (no document exported).
        /// </summary>
        None = 0,

        /// <summary>
        /// The document exists on Fatture in Cloud and the order is not paid in NOP.
        /// </summary>
        NotPaid = 10,

        /// <summary>
        /// The order is paid in NOP and the document has been marked as paid on Fatture in Cloud.
        /// </summary>
        Paid = 20,

        /// <summary>
        /// The payment on the document has been removed (order refunded, cancelled or voided).
        /// </summary>
        Reversed = 30
    }

    /// <summary>
    /// Defines which verbosity of operational messages is stored in the FIC log.
    /// </summary>
    public enum IntegrationLogMode
    {
        /// <summary>
        /// Successful, warning and error messages are stored.
        /// </summary>
        All = 0,

        /// <summary>
        /// Only warning and error messages are stored.
        /// </summary>
        WarningsAndErrors = 10,

        /// <summary>
        /// Only errors are stored.
        /// </summary>
        ErrorsOnly = 20
    }

    /// <summary>
    /// Category of a Fatture in Cloud integration log entry.
    /// </summary>
    public enum FicLogType
    {
        /// <summary>
        /// Connection and OAuth events.
        /// </summary>
        Connection = 10,

        /// <summary>
        /// Outbound order synchronization (upload).
        /// </summary>
        OrderUpload = 20,

        /// <summary>
        /// Payment marking events.
        /// </summary>
        Payment = 30,

        /// <summary>
        /// Customer (entity) synchronization.
        /// </summary>
        Client = 40,

        /// <summary>
        /// Item (product) synchronization.
        /// </summary>
        Item = 50,

        /// <summary>
        /// Credit note (refund) synchronization.
        /// </summary>
        CreditNote = 60,

        /// <summary>
        /// Payment tracking status changes.
        /// </summary>
        PaymentStatus = 70,

        /// <summary>
        /// Tax type resolution.
        /// </summary>
        Tax = 80,

        /// <summary>
        /// Invoice/receipt synchronization.
        /// </summary>
        Document = 90,

        /// <summary>
        /// Electronic Invoicing (SdI) events.
        /// </summary>
        EInvoice = 100
    }

    /// <summary>
    /// Severity of a Fatture in Cloud integration log entry.
    /// </summary>
    public enum FicLogLevel
    {
        /// <summary>
        /// The operation completed successfully.
        /// </summary>
        Success = 10,

        /// <summary>
        /// The operation completed with warnings.
        /// </summary>
        Warning = 20,

        /// <summary>
        /// The operation failed.
        /// </summary>
        Error = 30
    }
}
