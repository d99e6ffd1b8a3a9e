/*
 * Plain counters and collected error messages that describe the outcome of one run, plus an IsBusy
 * flag.
 */
namespace MelveVo.Plugin.Misc.FattureInCloud.Domain
{
    /// <summary>
    /// Represents the outcome of a manual or scheduled upload/refund run.
    /// </summary>
    public class FicRunResult
    {
        #region Properties
        /// <summary>
        /// All counters start at zero and change only when the code that fills the result sets
        /// them.
        /// </summary>
        public int Processed
        {
            get; set;
        }

        public int Succeeded
        {
            get; set;
        }

        public int Failed
        {
            get; set;
        }

        public int Skipped
        {
            get; set;
        }

        public int DocumentsSent
        {
            get; set;
        }

        public int RefundsCreated
        {
            get; set;
        }

        public int RefundsFailed
        {
            get; set;
        }

        public int OrdersMarkedPaid
        {
            get; set;
        }

        public int EInvoicesSent
        {
            get; set;
        }

        public bool IsBusy
        {
            get; set;
        }

        /// <summary>
        /// Get-only and created empty with the object, so it is never null and callers add messages
        /// instead of replacing the list.
        /// </summary>
        public IList<string> Errors { get; } = new List<string>();
        #endregion
    }
}
