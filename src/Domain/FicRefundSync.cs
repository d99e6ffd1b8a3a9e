/*
 * Holds one refund's sync record for an order: refund type and amount, the credit note it
 * produced, its e-invoice state, retry bookkeeping and UTC timestamps. As in FicOrderSync, each
 * state is an integer column with a typed enum property that casts both ways over the same value.
 * FicModelFactory uses a CreditNoteId above zero to decide whether a PDF exists.
 */
using Nop.Core;

namespace MelveVo.Plugin.Misc.FattureInCloud.Domain
{
    /// <summary>
    /// Represents a refund mirror of a nopCommerce order note and its Receipt Credit Note sync state.
    /// </summary>
    public class FicRefundSync : BaseEntity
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

        public int RefundTypeId
        {
            get; set;
        }

        public int StatusId
        {
            get; set;
        }

        public decimal Amount
        {
            get; set;
        }

        public int CreditNoteId
        {
            get; set;
        }

        /// <summary>
        /// Combined with Numeration for display in the same way as the order document number. A
        /// blank number means no number is shown.
        /// </summary>
        public string CreditNoteNumber
        {
            get; set;
        }

        public string Numeration
        {
            get; set;
        }

        /// <summary>
        /// The factory treats zero as no e-invoice state and leaves the localized status null.
        /// </summary>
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

        public int CompanyId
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

        public DateTime UpdatedOnUtc
        {
            get; set;
        }

        public DateTime? CompletedOnUtc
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

        public FicRefundType RefundType
        {
            get => (FicRefundType)RefundTypeId;
            set => RefundTypeId = (int)value;
        }

        /// <summary>
        /// The factory allows resending only when this is neither Created nor Pending. It allows
        /// e-invoice sending only when this is Created and a credit note exists.
        /// </summary>
        public FicRefundStatus Status
        {
            get => (FicRefundStatus)StatusId;
            set => StatusId = (int)value;
        }

        public FicEInvoiceStatus EInvoiceState
        {
            get => (FicEInvoiceStatus)EInvoiceStatusId;
            set => EInvoiceStatusId = (int)value;
        }
        #endregion
    }
}
