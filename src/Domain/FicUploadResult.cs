/*
 * Describes what happened to one order: the outcome, the id, number and total of any created
 * document, error text with request and response JSON, and flags for retrying or stopping the run.
 */
namespace MelveVo.Plugin.Misc.FattureInCloud.Domain
{
    /// <summary>
    /// Represents the result of processing one nopCommerce order.
    /// </summary>
    public class FicUploadResult
    {
        /// <summary>
        /// The values are explicit and spaced by ten. Failed is zero, so default(UploadOutcome) is
        /// Failed.
        /// </summary>
        public enum UploadOutcome
        {
            Failed = 0,
            Uploaded = 10,
            AlreadyUploaded = 20,
            Skipped = 30
        }

        #region Ctor
        /// <summary>
        /// A new result reads as a retryable failure at the order upload step. Code that returns
        /// early without setting fields therefore still reports a failure that can be retried.
        /// </summary>
        public FicUploadResult()
        {
            Outcome = UploadOutcome.Failed;
            FailedStep = FicLogType.OrderUpload;
            Retryable = true;
        }
        #endregion

        #region Properties
        public UploadOutcome Outcome
        {
            get; set;
        }

        public int DocumentId
        {
            get; set;
        }

        public string DocumentNumber
        {
            get; set;
        }

        public decimal DocumentTotal
        {
            get; set;
        }

        public int ClientId
        {
            get; set;
        }

        public string ErrorMessage
        {
            get; set;
        }

        public string ErrorDetails
        {
            get; set;
        }

        public string RequestJson
        {
            get; set;
        }

        public string ResponseJson
        {
            get; set;
        }

        public FicLogType FailedStep
        {
            get; set;
        }

        public bool Retryable
        {
            get; set;
        }

        public string Sku
        {
            get; set;
        }

        public string Warnings
        {
            get; set;
        }

        public bool StopRun
        {
            get; set;
        }
        #endregion
    }
}
