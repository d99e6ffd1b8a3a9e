/*
 * Holds one order's sync record: the generated document's identity and totals, its payment,
 * document and e-invoice states, retry bookkeeping, and UTC timestamps for each milestone. Every
 * state is stored as an integer column and exposed through a typed enum property that casts both
 * ways, so writing either form updates the same value. FicModelFactory reads this record to build
 * the admin view, and it treats a DocumentId greater than zero as the sign that a document exists.
 */
using Nop.Core;

namespace MelveVo.Plugin.Misc.FattureInCloud.Domain
{
    /// <summary>
    /// Represents a generated Invoice or Receipt in Fatture in Cloud and its sync state.
    /// </summary>
    public class FicOrderSync : BaseEntity
    {
        #region Properties
        public int OrderId
        {
            get; set;
        }

        public int StoreId
        {
            get; set;
        }

        public int StatusId
        {
            get; set;
        }

        public int DocumentTypeId
        {
            get; set;
        }

        public int PaymentStatusId
        {
            get; set;
        }

        public int DocumentStatusId
        {
            get; set;
        }

        public int EInvoiceStatusId
        {
            get; set;
        }

        /// <summary>
        /// Provider-native status (for example Sdi status code/description).
        /// </summary>
        public string EInvoiceStatus
        {
            get; set;
        }

        /// <summary>
        /// FicModelFactory treats any value above zero as an existing document. At zero or below it
        /// hides the document type, total and PDF, and it blocks e-invoice sending.
        /// </summary>
        public int DocumentId
        {
            get; set;
        }

        /// <summary>
        /// Shown joined to Numeration by plain concatenation, for example "12" and "/A" give
        /// "12/A". A blank number hides both.
        /// </summary>
        public string DocumentNumber
        {
            get; set;
        }

        public string Numeration
        {
            get; set;
        }

        public DateTime? DocumentDate
        {
            get; set;
        }

        /// <summary>
        /// Shown with two decimals and CurrencyCode only when DocumentId is above zero.
        /// </summary>
        public decimal DocumentTotal
        {
            get; set;
        }

        public string CurrencyCode
        {
            get; set;
        }

        public string VatSummary
        {
            get; set;
        }

        public int ClientId
        {
            get; set;
        }

        public int CompanyId
        {
            get; set;
        }

        public int LastSourceId
        {
            get; set;
        }

        public int Attempts
        {
            get; set;
        }

        public string LastError
        {
            get; set;
        }

        public DateTime? NextAttemptOnUtc
        {
            get; set;
        }

        public DateTime? UncertainSinceUtc
        {
            get; set;
        }

        public string UncertainMarker
        {
            get; set;
        }

        public DateTime CreatedOnUtc
        {
            get; set;
        }

        /// <summary>
        /// Unlike the nullable timestamps, this always has a value, so the factory can take .Value
        /// after converting it to user time.
        /// </summary>
        public DateTime UpdatedOnUtc
        {
            get; set;
        }

        public DateTime? UploadedOnUtc
        {
            get; set;
        }

        public DateTime? PaidOnUtc
        {
            get; set;
        }

        public DateTime? MarkedPaidOnUtc
        {
            get; set;
        }

        public DateTime? DocumentSentOnUtc
        {
            get; set;
        }

        public int OrderNoteId
        {
            get; set;
        }

        public DateTime? EInvoiceSentOnUtc
        {
            get; set;
        }

        public int EInvoiceAttempts
        {
            get; set;
        }

        public string EInvoiceError
        {
            get; set;
        }

        public FicSyncStatus Status
        {
            get => (FicSyncStatus)StatusId;
            set => StatusId = (int)value;
        }

        public DocumentType DocumentType
        {
            get => (DocumentType)DocumentTypeId;
            set => DocumentTypeId = (int)value;
        }

        public FicPaymentStatus PaymentStatus
        {
            get => (FicPaymentStatus)PaymentStatusId;
            set => PaymentStatusId = (int)value;
        }

        public FicDocumentStatus DocumentStatus
        {
            get => (FicDocumentStatus)DocumentStatusId;
            set => DocumentStatusId = (int)value;
        }

        /// <summary>
        /// Typed view of EInvoiceStatusId. It is named EInvoiceState because EInvoiceStatus already
        /// holds the raw provider text. The factory offers e-invoice sending only for the Failed,
        /// Abandoned, Rejected and NotSent states.
        /// </summary>
        public FicEInvoiceStatus EInvoiceState
        {
            get => (FicEInvoiceStatus)EInvoiceStatusId;
            set => EInvoiceStatusId = (int)value;
        }

        public UploadSource LastSource
        {
            get => (UploadSource)LastSourceId;
            set => LastSourceId = (int)value;
        }
        #endregion
    }
}
