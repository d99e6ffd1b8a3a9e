/*
 * Stores and queries integration log rows. Writes are filtered by the configured log mode, and
 * long details are shortened before insert. Reads filter, search and page the rows newest first.
 * Deletes work by entity, by id list, all at once, or by the retention age taken from the
 * settings.
 */
using MelveVo.Plugin.Misc.FattureInCloud.Domain;
using Nop.Core;
using Nop.Data;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Misc.FattureInCloud.Services;

/// <summary>
/// Manages Fatture in Cloud integration log records.
/// </summary>
public class FicLogService(
    IRepository<FicLog> logRepository,
    ISettingService settingService) : IFicLogService
{
    public virtual async Task LogAsync(FattureInCloudSettings settings, int storeId, FicLogType logType, FicLogLevel logLevel, string message, string details = null, int orderId = 0, string sku = null)
    {
        // Null settings log everything; the checks below rely on lower FicLogLevel values being
        // less severe.
        var mode = settings?.LogMode ?? IntegrationLogMode.All;
        // WarningsAndErrors drops anything below Warning, and ErrorsOnly, below, drops anything
        // below Error, warnings included.
        if (mode == IntegrationLogMode.WarningsAndErrors && logLevel < FicLogLevel.Warning)
            return;
        if (mode == IntegrationLogMode.ErrorsOnly && logLevel < FicLogLevel.Error)
            return;

        // The false argument inserts without publishing an entity event; details longer than
        // MaxLoggedDetailsLength are cut to that length, and null details stay null.
        await logRepository.InsertAsync(new FicLog
        {
            StoreId = storeId,
            LogType = logType,
            LogLevel = logLevel,
            OrderId = orderId,
            Sku = sku,
            Message = message,
            Details = details == null ? null : CommonHelper.EnsureMaximumLength(details, FattureInCloudDefaults.MaxLoggedDetailsLength),
            CreatedOnUtc = DateTime.UtcNow
        }, false);
    }

    public virtual async Task<IPagedList<FicLog>> SearchAsync(DateTime? createdFromUtc = null, DateTime? createdToUtc = null, int? storeId = null, int? logTypeId = null, int? logLevelId = null, int? orderId = null, string searchText = null, int pageIndex = 0, int pageSize = int.MaxValue)
    {
        var query = logRepository.Table;

        if (createdFromUtc.HasValue)
            query = query.Where(log => log.CreatedOnUtc >= createdFromUtc.Value);
        if (createdToUtc.HasValue)
            query = query.Where(log => log.CreatedOnUtc <= createdToUtc.Value);
        if (storeId.HasValue)
            query = query.Where(log => log.StoreId == storeId.Value);
        if (logTypeId.HasValue)
            query = query.Where(log => log.LogTypeId == logTypeId.Value);
        if (logLevelId.HasValue)
            query = query.Where(log => log.LogLevelId == logLevelId.Value);
        if (orderId.HasValue)
            query = query.Where(log => log.OrderId == orderId.Value);
        if (!string.IsNullOrWhiteSpace(searchText))
        {
            // The trimmed text is matched as a substring of either the message or the details.
            var text = searchText.Trim();
            query = query.Where(log => log.Message.Contains(text) || log.Details.Contains(text));
        }

        // Newest first; the id breaks ties between rows with the same timestamp, which keeps
        // paging stable.
        return await query
            .OrderByDescending(log => log.CreatedOnUtc)
            .ThenByDescending(log => log.Id)
            .ToPagedListAsync(pageIndex, pageSize);
    }

    public virtual async Task<int> CountByOrderAsync(int orderId)
    {
        return await logRepository.Table.CountAsync(log => log.OrderId == orderId);
    }

    public virtual async Task<FicLog> GetByIdAsync(int id)
    {
        return await logRepository.GetByIdAsync(id);
    }

    public virtual async Task DeleteAsync(FicLog logItem)
    {
        await logRepository.DeleteAsync(logItem, false);
    }

    public virtual async Task DeleteAsync(int[] ids)
    {
        // A null or empty list returns at once without touching the table.
        if (ids == null || ids.Length == 0)
            return;

        await logRepository.DeleteAsync(log => ids.Contains(log.Id));
    }

    public virtual async Task ClearAsync()
    {
        // Removes every log row of every store.
        await logRepository.DeleteAsync(log => true);
    }

    public virtual async Task DeleteOldRecordsAsync()
    {
        // Settings are loaded without a store id, so the default retention applies to the rows of
        // all stores.
        var settings = await settingService.LoadSettingAsync<FattureInCloudSettings>();
        // A retention of zero or less keeps rows forever.
        if (settings.LogRetentionDays <= 0)
            return;

        // With 30 days, every row created more than 30 days before this moment is deleted.
        var olderThanUtc = DateTime.UtcNow.AddDays(-settings.LogRetentionDays);
        await logRepository.DeleteAsync(log => log.CreatedOnUtc < olderThanUtc);
    }
}
