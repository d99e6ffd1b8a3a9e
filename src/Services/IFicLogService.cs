using MelveVo.Plugin.Misc.FattureInCloud.Domain;

using Nop.Core;

using System;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Misc.FattureInCloud.Services
{
    /// <summary>
    /// Manages Fatture in Cloud integration log records.
    /// </summary>
    public interface IFicLogService
    {
        /// <summary>
        /// Inserts a log record unless the configured log mode filters it out.
        /// </summary>
        /// <param name="settings">Current plugin settings.</param>
        /// <param name="storeId">Store identifier.</param>
        /// <param name="logType">Log category.</param>
        /// <param name="logLevel">Log severity.</param>
        /// <param name="message">Short message.</param>
        /// <param name="details">Optional detailed information.</param>
        /// <param name="orderId">Related NOP order identifier (0 when none).</param>
        /// <param name="sku">Related NOP product SKU.</param>
        Task LogAsync(FattureInCloudSettings settings, int storeId, FicLogType logType, FicLogLevel logLevel, string message, string details = null, int orderId = 0, string sku = null);

        /// <summary>
        /// Searches log records.
        /// </summary>
        /// <param name="createdFromUtc">Filter by creation date (from, UTC).</param>
        /// <param name="createdToUtc">Filter by creation date (to, UTC).</param>
        /// <param name="storeId">Filter by store identifier.</param>
        /// <param name="logTypeId">Filter by log type identifier.</param>
        /// <param name="logLevelId">Filter by log level identifier.</param>
        /// <param name="orderId">Filter by NOP order identifier.</param>
        /// <param name="searchText">Filter applied to the message and details.</param>
        /// <param name="pageIndex">Zero-based page index.</param>
        /// <param name="pageSize">Page size.</param>
        Task<IPagedList<FicLog>> SearchAsync(DateTime? createdFromUtc = null, DateTime? createdToUtc = null, int? storeId = null, int? logTypeId = null, int? logLevelId = null, int? orderId = null, string searchText = null, int pageIndex = 0, int pageSize = int.MaxValue);

        /// <summary>
        /// Counts all log entries of a given order.
        /// </summary>
        /// <param name="orderId">NOP order identifier.</param>
        Task<int> CountByOrderAsync(int orderId);

        /// <summary>
        /// Gets a log record by its identifier.
        /// </summary>
        /// <param name="id">Log record identifier.</param>
        Task<FicLog> GetByIdAsync(int id);

        /// <summary>
        /// Deletes a log record.
        /// </summary>
        /// <param name="logItem">Log record to delete.</param>
        Task DeleteAsync(FicLog logItem);

        /// <summary>
        /// Deletes the log records whose identifier is in the given set.
        /// </summary>
        /// <param name="ids">Log record identifiers.</param>
        Task DeleteAsync(int[] ids);

        /// <summary>
        /// Deletes every log record.
        /// </summary>
        Task ClearAsync();

        /// <summary>
        /// Deletes log records older than the retention period configured in settings.
        /// </summary>
        Task DeleteOldRecordsAsync();
    }
}
