using MelveVo.Plugin.Misc.FattureInCloud.Domain;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using System.Collections.Generic;

namespace MelveVo.Plugin.Misc.FattureInCloud.Api
{
    /// <summary>
    /// DTO for a Fatture in Cloud entity (client or supplier) in read response and in create/update request body.
    /// All fields are optional in the API; only included non-null values are sent on create/update.
    /// </summary>
    public class FicEntity
    {
        /// <summary>
        /// Gets or sets the Fatture in Cloud entity identifier. Null for unsaved objects when used as a request body.
        /// </summary>
        [JsonProperty("id")]
        public int? Id { get; set; }

        /// <summary>
        /// Gets or sets the client code for B2B integrations.
        /// </summary>
        [JsonProperty("code")]
        public string Code { get; set; }

        /// <summary>
        /// Gets or sets the API type: "company", "person" or "PA" (Public Administration). Overrides subjectiveID when set.
        /// </summary>
        [JsonProperty("type")]
        public string Type { get; set; }

        /// <summary>
        /// Gets or sets the full name (company name for type "company") or last name + first name for person types.
        /// </summary>
        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the first name (for person types).
        /// </summary>
        [JsonProperty("first_name")]
        public string FirstName { get; set; }

        /// <summary>
        /// Gets or sets the last name (for person types).
        /// </summary>
        [JsonProperty("last_name")]
        public string LastName { get; set; }

        /// <summary>
        /// Gets or sets the contact person (for B2B clients).
        /// </summary>
        [JsonProperty("contact_person")]
        public string ContactPerson { get; set; }

        /// <summary>
        /// Gets or sets the VAT number (for B2B clients).
        /// </summary>
        [JsonProperty("vat_number")]
        public string VatNumber { get; set; }

        /// <summary>
        /// Gets or sets the tax code. Required by the API when type is "person".
        /// </summary>
        [JsonProperty("tax_code")]
        public string TaxCode { get; set; }

        /// <summary>
        /// Gets or sets the full billing street (street + civic number).
        /// </summary>
        [JsonProperty("address_street")]
        public string AddressStreet { get; set; }

        /// <summary>
        /// Gets or sets the billing ZIP/postal code.
        /// </summary>
        [JsonProperty("address_postal_code")]
        public string AddressPostalCode { get; set; }

        /// <summary>
        /// Gets or sets the billing city.
        /// </summary>
        [JsonProperty("address_city")]
        public string AddressCity { get; set; }

        /// <summary>
        /// Gets or sets the billing province.
        /// </summary>
        [JsonProperty("address_province")]
        public string AddressProvince { get; set; }

        /// <summary>
        /// Gets or sets the billing address extra (c/o, P.O. box, etc.).
        /// </summary>
        [JsonProperty("address_extra")]
        public string AddressExtra { get; set; }

        /// <summary>
        /// Gets or sets the full country name (e.g. "Italia").
        /// </summary>
        [JsonProperty("country")]
        public string Country { get; set; }

        /// <summary>
        /// Gets or sets the country ISO code (e.g. "IT").
        /// </summary>
        [JsonProperty("country_iso")]
        public string CountryIso { get; set; }

        /// <summary>
        /// Gets or sets the email address.
        /// </summary>
        [JsonProperty("email")]
        public string Email { get; set; }

        /// <summary>
        /// Gets or sets the certified email address.
        /// </summary>
        [JsonProperty("certified_email")]
        public string CertifiedEmail { get; set; }

        /// <summary>
        /// Gets or sets the phone number.
        /// </summary>
        [JsonProperty("phone")]
        public string Phone { get; set; }

        /// <summary>
        /// Gets or sets the internal notes.
        /// </summary>
        [JsonProperty("notes")]
        public string Notes { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the entity is flagged as Electronic Invoice (B2B clients only).
        /// </summary>
        [JsonProperty("e_invoice")]
        public bool? EInvoice { get; set; }

        /// <summary>
        /// Gets or sets the entity's SDI code (ei_code in the API).
        /// </summary>
        [JsonProperty("ei_code")]
        public string EiCode { get; set; }

        /// <summary>
        /// Gets or sets the default VAT code applied when the entity is chosen in a new issued document.
        /// </summary>
        [JsonProperty("default_vat")]
        public FicVatType DefaultVat { get; set; }

        /// <summary>
        /// Gets or sets the creation date. ISO8601, read-only.
        /// </summary>
        [JsonProperty("created_at")]
        public string CreatedAt { get; set; }

        /// <summary>
        /// Gets or sets the last update date. ISO8601, read-only.
        /// </summary>
        [JsonProperty("updated_at")]
        public string UpdatedAt { get; set; }
    }

    /// <summary>
    /// DTO for a Fatture in Cloud product (item).
    /// </summary>
    public class FicProduct
    {
        /// <summary>
        /// Gets or sets the Fatture in Cloud item identifier.
        /// </summary>
        [JsonProperty("id")]
        public int? Id { get; set; }

        /// <summary>
        /// Gets or sets the product name.
        /// </summary>
        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the SKU.
        /// </summary>
        [JsonProperty("code")]
        public string Code { get; set; }

        /// <summary>
        /// Gets or sets the pre-tax (net) price.
        /// </summary>
        [JsonProperty("net_price")]
        public decimal? NetPrice { get; set; }

        /// <summary>
        /// Gets or sets the tax-inclusive (gross) price.
        /// </summary>
        [JsonProperty("gross_price")]
        public decimal? GrossPrice { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the price should be managed as gross price (true) or as net price (false).
        /// </summary>
        [JsonProperty("use_gross_price")]
        public bool? UseGrossPrice { get; set; }

        /// <summary>
        /// Gets or sets the default VAT code applied when the item is chosen in a new issued document.
        /// </summary>
        [JsonProperty("default_vat")]
        public FicVatType DefaultVat { get; set; }

        /// <summary>
        /// Gets or sets the unit of measure.
        /// </summary>
        [JsonProperty("measure")]
        public string Measure { get; set; }

        /// <summary>
        /// Gets or sets the description.
        /// </summary>
        [JsonProperty("description")]
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets the internal notes.
        /// </summary>
        [JsonProperty("notes")]
        public string Notes { get; set; }
    }

    /// <summary>
    /// Request wrapper for entity create/update endpoints ({ "data": { ... } }).
    /// </summary>
    public class FicEntityRequest
    {
        /// <summary>
        /// Gets or sets the entity data.
        /// </summary>
        [JsonProperty("data")]
        public FicEntity Data { get; set; }
    }

    /// <summary>
    /// Request wrapper for item create/update endpoints ({ "data": { ... } }).
    /// </summary>
    public class FicProductRequest
    {
        /// <summary>
        /// Gets or sets the product data.
        /// </summary>
        [JsonProperty("data")]
        public FicProduct Data { get; set; }
    }

    /// <summary>
    /// DTO for an issued document (invoice or receipt) in read responses and in create/update request bodies.
    /// </summary>
    public class FicIssuedDocument
    {
        /// <summary>
        /// Gets or sets the document identifier. Null for unsaved objects when used as a request body.
        /// </summary>
        [JsonProperty("id")]
        public int? Id { get; set; }

        /// <summary>
        /// Gets or sets the document type: "invoice" or "receipt".
        /// </summary>
        [JsonProperty("type")]
        public string Type { get; set; }

        /// <summary>
        /// Gets or sets the recipient (customer) data.
        /// </summary>
        [JsonProperty("entity")]
        public FicEntity Entity { get; set; }

        /// <summary>
        /// Gets or sets the invoice number. Optional on create (defaults to 1).
        /// </summary>
        [JsonProperty("number")]
        public int? Number { get; set; }

        /// <summary>
        /// Gets or sets the numeration label ("default" or a custom numeration id).
        /// </summary>
        [JsonProperty("numeration")]
        public string Numeration { get; set; }

        /// <summary>
        /// Gets or sets the issue date (required on create).
        /// </summary>
        [JsonProperty("date")]
        public string Date { get; set; }

        /// <summary>
        /// Gets or sets the issue year. Read-only (computed from the issue date).
        /// </summary>
        [JsonProperty("year")]
        public int? Year { get; set; }

        /// <summary>
        /// Gets or sets the currency.
        /// </summary>
        [JsonProperty("currency")]
        public FicCurrency Currency { get; set; }

        /// <summary>
        /// Gets or sets the document language.
        /// </summary>
        [JsonProperty("language")]
        public FicLanguage Language { get; set; }

        /// <summary>
        /// Gets or sets the hidden subject.
        /// </summary>
        [JsonProperty("subject")]
        public string Subject { get; set; }

        /// <summary>
        /// Gets or sets the visible subject.
        /// </summary>
        [JsonProperty("visible_subject")]
        public string VisibleSubject { get; set; }

        /// <summary>
        /// Gets or sets the internal notes.
        /// </summary>
        [JsonProperty("notes")]
        public string Notes { get; set; }

        /// <summary>
        /// Gets or sets the stamp duty amount.
        /// </summary>
        [JsonProperty("stamp_duty")]
        public decimal? StampDuty { get; set; }

        /// <summary>
        /// Gets or sets the payment method.
        /// </summary>
        [JsonProperty("payment_method")]
        public FicPaymentMethod PaymentMethod { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the document line prices are gross (including VAT).
        /// </summary>
        [JsonProperty("use_gross_prices")]
        public bool? UseGrossPrices { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the document is flagged for Electronic Invoicing (Italian invoices only).
        /// </summary>
        [JsonProperty("e_invoice")]
        public bool? EInvoice { get; set; }

        /// <summary>
        /// Gets or sets the Electronic Invoicing data (Italian invoices only).
        /// </summary>
        [JsonProperty("ei_data")]
        public FicEiData EiData { get; set; }

        /// <summary>
        /// Gets or sets the list of line items. Required on create.
        /// </summary>
        [JsonProperty("items_list")]
        public List<FicDocumentItem> ItemsList { get; set; }

        /// <summary>
        /// Gets or sets the payment schedule.
        /// </summary>
        [JsonProperty("payments_list")]
        public List<FicDocumentPayment> PaymentsList { get; set; }

        /// <summary>
        /// Gets or sets the template settings for display options (totals, rows, signature).
        /// If omitted, the account default template is used.
        /// </summary>
        [JsonProperty("template")]
        public FicTemplate Template { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the payment schedule is shown in the rendered PDF.
        /// </summary>
        [JsonProperty("show_payments")]
        public bool? ShowPayments { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the payment method label is shown in the rendered PDF.
        /// </summary>
        [JsonProperty("show_payment_method")]
        public bool? ShowPaymentMethod { get; set; }

        #region Created on FIC side

        /// <summary>
        /// Gets or sets the net amount (read-only, computed by the API).
        /// </summary>
        [JsonProperty("amount_net")]
        public decimal? AmountNet { get; set; }

        /// <summary>
        /// Gets or sets the VAT amount (read-only, computed by the API).
        /// </summary>
        [JsonProperty("amount_vat")]
        public decimal? AmountVat { get; set; }

        /// <summary>
        /// Gets or sets the gross amount (read-only, computed by the API).
        /// </summary>
        [JsonProperty("amount_gross")]
        public decimal? AmountGross { get; set; }

        /// <summary>
        /// Gets or sets the amount due (read-only, computed by the API).
        /// </summary>
        [JsonProperty("amount_due")]
        public decimal? AmountDue { get; set; }

        /// <summary>
        /// Gets or sets the web URL of the created document (read-only).
        /// </summary>
        [JsonProperty("url")]
        public string Url { get; set; }

        /// <summary>
        /// Gets or sets the PDF attachment URL (read-only).
        /// </summary>
        [JsonProperty("attachment_url")]
        public string AttachmentUrl { get; set; }

        /// <summary>
        /// Gets or sets the Electronic Invoicing status (read-only).
        /// </summary>
        [JsonProperty("ei_status")]
        public string EiStatus { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the document is locked and can no longer be changed.
        /// </summary>
        [JsonProperty("locked")]
        public bool? Locked { get; set; }

        /// <summary>
        /// Gets or sets the creation date. ISO8601, read-only.
        /// </summary>
        [JsonProperty("created_at")]
        public string CreatedAt { get; set; }

        /// <summary>
        /// Gets or sets the last update date. ISO8601, read-only.
        /// </summary>
        [JsonProperty("updated_at")]
        public string UpdatedAt { get; set; }

        #endregion
    }

    /// <summary>
    /// Electronic Invoicing data attached to an issued document.
    /// </summary>
    public class FicEiData
    {
        /// <summary>
        /// Gets or sets the VAT kind/nature of transaction (Natura codes: N1-N7).
        /// </summary>
        [JsonProperty("vat_kind")]
        public string VatKind { get; set; }

        /// <summary>
        /// Gets or sets the payment method (MP01-MP23).
        /// </summary>
        [JsonProperty("payment_method")]
        public string PaymentMethod { get; set; }

        /// <summary>
        /// Gets or sets the bank account IBAN.
        /// </summary>
        [JsonProperty("bank_iban")]
        public string BankIban { get; set; }

        /// <summary>
        /// Gets or sets the bank name.
        /// </summary>
        [JsonProperty("bank_name")]
        public string BankName { get; set; }

        /// <summary>
        /// Gets or sets the bank account beneficiary.
        /// </summary>
        [JsonProperty("bank_beneficiary")]
        public string BankBeneficiary { get; set; }

        /// <summary>
        /// Gets or sets the invoice number.
        /// </summary>
        [JsonProperty("invoice_number")]
        public string InvoiceNumber { get; set; }

        /// <summary>
        /// Gets or sets the invoice date (ISO 8601).
        /// </summary>
        [JsonProperty("invoice_date")]
        public string InvoiceDate { get; set; }
    }

    /// <summary>
    /// DTO for a document line item.
    /// </summary>
    public class FicDocumentItem
    {
        /// <summary>
        /// Gets or sets the item line identifier.
        /// </summary>
        [JsonProperty("id")]
        public int? Id { get; set; }

        /// <summary>
        /// Gets or sets the Fatture in Cloud product identifier linked to this line.
        /// </summary>
        [JsonProperty("product_id")]
        public int? ProductId { get; set; }

        /// <summary>
        /// Gets or sets the product code.
        /// </summary>
        [JsonProperty("code")]
        public string Code { get; set; }

        /// <summary>
        /// Gets or sets the product name.
        /// </summary>
        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the product description.
        /// </summary>
        [JsonProperty("description")]
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets the quantity.
        /// </summary>
        [JsonProperty("qty")]
        public decimal? Qty { get; set; }

        /// <summary>
        /// Gets or sets the unit of measurement.
        /// </summary>
        [JsonProperty("measure")]
        public string Measure { get; set; }

        /// <summary>
        /// Gets or sets the net price per single unit.
        /// </summary>
        [JsonProperty("net_price")]
        public decimal? NetPrice { get; set; }

        /// <summary>
        /// Gets or sets the gross price per single unit.
        /// </summary>
        [JsonProperty("gross_price")]
        public decimal? GrossPrice { get; set; }

        /// <summary>
        /// Gets or sets the VAT type applied on the line item.
        /// </summary>
        [JsonProperty("vat")]
        public FicVatType Vat { get; set; }

        /// <summary>
        /// Gets or sets the line discount percentage.
        /// </summary>
        [JsonProperty("discount")]
        public decimal? Discount { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the available stock quantity is lowered by the issued quantity.
        /// </summary>
        [JsonProperty("stock")]
        public bool? Stock { get; set; }
    }

    /// <summary>
    /// DTO for a payment schedule entry.
    /// </summary>
    public class FicDocumentPayment
    {
        /// <summary>
        /// Gets or sets the payment identifier.
        /// </summary>
        [JsonProperty("id")]
        public int? Id { get; set; }

        /// <summary>
        /// Gets or sets the (expected) payment date.
        /// </summary>
        [JsonProperty("due_date")]
        public string DueDate { get; set; }

        /// <summary>
        /// Gets or sets the expected payment amount.
        /// </summary>
        [JsonProperty("amount")]
        public decimal? Amount { get; set; }

        /// <summary>
        /// Gets or sets the payment status ("paid" or "not_paid").
        /// </summary>
        [JsonProperty("status")]
        public string Status { get; set; }

        /// <summary>
        /// Gets or sets the actual payment date.
        /// </summary>
        [JsonProperty("paid_date")]
        public string PaidDate { get; set; }

        /// <summary>
        /// Gets or sets the payment account used for the payment.
        /// </summary>
        [JsonProperty("payment_account")]
        public FicPaymentAccount PaymentAccount { get; set; }
    }

    /// <summary>
    /// Query options for document create/update endpoints.
    /// </summary>
    public class FicDocumentOptions
    {
        /// <summary>
        /// Gets or sets a value indicating whether payment amounts are automatically recomputed.
        /// </summary>
        [JsonProperty("fix_payments")]
        public bool? FixPayments { get; set; }
    }

    /// <summary>
    /// Request wrapper for document create/update endpoints ({ "data": { ... } }).
    /// </summary>
    public class FicCreateDocumentRequest
    {
        /// <summary>
        /// Gets or sets the document data.
        /// </summary>
        [JsonProperty("data")]
        public FicIssuedDocument Data { get; set; }

        /// <summary>
        /// Gets or sets the query options.
        /// </summary>
        [JsonProperty("options")]
        public FicDocumentOptions Options { get; set; }
    }

    /// <summary>
    /// Request wrapper for the compute-totals endpoint ({ "data": { ... } }).
    /// </summary>
    public class FicTotalsRequest
    {
        /// <summary>
        /// Gets or sets the document data to compute totals on. No id nor date are required.
        /// </summary>
        [JsonProperty("data")]
        public FicIssuedDocument Data { get; set; }
    }

    /// <summary>
    /// Computed document totals.
    /// </summary>
    public class FicTotals
    {
        /// <summary>
        /// Gets or sets the total net amount.
        /// </summary>
        [JsonProperty("amount_net")]
        public decimal? AmountNet { get; set; }

        /// <summary>
        /// Gets or sets the total VAT amount.
        /// </summary>
        [JsonProperty("amount_vat")]
        public decimal? AmountVat { get; set; }

        /// <summary>
        /// Gets or sets the total gross amount.
        /// </summary>
        [JsonProperty("amount_gross")]
        public decimal? AmountGross { get; set; }

        /// <summary>
        /// Gets or sets the amount due.
        /// </summary>
        [JsonProperty("amount_due")]
        public decimal? AmountDue { get; set; }

        /// <summary>
        /// Gets or sets the stamp duty amount.
        /// </summary>
        [JsonProperty("stamp_duty")]
        public decimal? StampDuty { get; set; }

        /// <summary>
        /// Gets or sets the sum of total payments amount.
        /// </summary>
        [JsonProperty("payments_sum")]
        public decimal? PaymentsSum { get; set; }

        /// <summary>
        /// Gets or sets the map of VAT value to VAT item details.
        /// </summary>
        [JsonProperty("vat_list")]
        public Dictionary<string, FicVatItem> VatList { get; set; }
    }

    /// <summary>
    /// DTO for a single VAT item inside FIC totals.
    /// </summary>
    public class FicVatItem
    {
        /// <summary>
        /// Gets or sets the VAT-excluded amount.
        /// </summary>
        [JsonProperty("amount_net")]
        public decimal? AmountNet { get; set; }

        /// <summary>
        /// Gets or sets the VAT amount.
        /// </summary>
        [JsonProperty("amount_vat")]
        public decimal? AmountVat { get; set; }
    }

    /// <summary>
    /// Query options for the send-e-invoice endpoint.
    /// </summary>
    public class FicSendEInvoiceOptions
    {
        /// <summary>
        /// Gets or sets a value indicating whether full validation is performed but the invoice is not sent to SdI.
        /// </summary>
        [JsonProperty("dry_run")]
        public bool? DryRun { get; set; }
    }

    /// <summary>
    /// Request wrapper for the send-e-invoice endpoint ({ "options": {...}, "data": { ... } }).
    /// </summary>
    public class FicSendEInvoiceRequest
    {
        /// <summary>
        /// Gets or sets the send options.
        /// </summary>
        [JsonProperty("options")]
        public FicSendEInvoiceOptions Options { get; set; }

        /// <summary>
        /// Gets or sets the invoice data.
        /// </summary>
        [JsonProperty("data")]
        public JObject Data { get; set; } = new JObject();
    }

    /// <summary>
    /// Result of sending an e-invoice to SdI.
    /// </summary>
    public class FicSendEInvoiceResult
    {
        /// <summary>
        /// Gets or sets the invoice file name on SdI.
        /// </summary>
        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the e-invoice generation date (ISO 8601).
        /// </summary>
        [JsonProperty("date")]
        public string Date { get; set; }
    }

    /// <summary>
    /// Result of verifying an e-invoice XML.
    /// </summary>
    public class FicXmlVerifyResult
    {
        /// <summary>
        /// Gets or sets a value indicating whether the XML contains no errors.
        /// </summary>
        [JsonProperty("success")]
        public bool? Success { get; set; }
    }

    /// <summary>
    /// DTO for an electronic invoice rejection reason.
    /// </summary>
    public class FicEInvoiceRejection
    {
        /// <summary>
        /// Gets or sets the rejection reason.
        /// </summary>
        [JsonProperty("reason")]
        public string Reason { get; set; }

        /// <summary>
        /// Gets or sets the suggested solution.
        /// </summary>
        [JsonProperty("solution")]
        public string Solution { get; set; }

        /// <summary>
        /// Gets or sets the rejection code.
        /// </summary>
        [JsonProperty("code")]
        public string Code { get; set; }

        /// <summary>
        /// Gets or sets the rejection date. ISO8601.
        /// </summary>
        [JsonProperty("date")]
        public string Date { get; set; }
    }
}
