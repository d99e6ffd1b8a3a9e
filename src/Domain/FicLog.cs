/*
 * A log row that stores its type and level as integer columns, with LogType and LogLevel as typed
 * views that cast to and from those integers. The remaining fields record the store, order, SKU,
 * message, details and UTC creation time.
 */
using Nop.Core;

namespace MelveVo.Plugin.Misc.FattureInCloud.Domain
{
    /// <summary>
    /// Represents a labeled row written to the administrative log.
    /// </summary>
    public class FicLog : BaseEntity
    {
        #region Properties
        public int StoreId
        {
            get; set;
        }

        public int LogTypeId
        {
            get; set;
        }

        public int LogLevelId
        {
            get; set;
        }

        public int OrderId
        {
            get; set;
        }

        public string Sku
        {
            get; set;
        }

        public string Message
        {
            get; set;
        }

        public string Details
        {
            get; set;
        }

        public DateTime CreatedOnUtc
        {
            get; set;
        }

        /// <summary>
        /// Casting does not check the value, so a stored integer with no matching enum member still
        /// reads back unchanged.
        /// </summary>
        public FicLogType LogType
        {
            get => (FicLogType)LogTypeId;
            set => LogTypeId = (int)value;
        }

        public FicLogLevel LogLevel
        {
            get => (FicLogLevel)LogLevelId;
            set => LogLevelId = (int)value;
        }
        #endregion
    }
}
