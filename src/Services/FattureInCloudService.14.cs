using System.Threading.Tasks;
using MelveVo.Plugin.Misc.FattureInCloud.Domain;

namespace MelveVo.Plugin.Misc.FattureInCloud.Services
{
    /// <summary>
    /// Fatture in Cloud service implementation.
    /// </summary>
    public partial class FattureInCloudService : IFattureInCloudService
    {

        #region Methods


        #region Upload

        /// <summary>
        /// Manual upload for a single order from admin UI.
        /// Serializes with other uploads per store via the store lock.
        /// </summary>
        /// <param name="orderId">Order id.</param>
        /// <returns>Sync record and upload result.</returns>
        public async Task<(FicOrderSync Sync, FicUploadResult Result)> UploadOrderManuallyAsync(int orderId)
        {
            var order = await _orderService.GetOrderByIdAsync(orderId);
            if (order == null || order.Deleted)
                return (null, ErrorResult($"Ordine {orderId} non trovato."));

            var settings = await _settingService.LoadSettingAsync<FattureInCloudSettings>(order.StoreId);
            if (!await IsEnabledAndConfiguredAsync(settings, order.StoreId))
                return (null, ErrorResult("Fatture in Cloud non è configurato per questo store."));

            var licenseError = await CheckLicenseAsync();
            if (!string.IsNullOrEmpty(licenseError))
                return (null, ErrorResult(licenseError));

            var semaphore = GetStoreLock(order.StoreId);
            if (!await semaphore.WaitAsync(FattureInCloudDefaults.ManualRunWait))
                return (null, ErrorResult("Un'operazione è già in corso su questo shop. Riprovare tra qualche secondo."));

            try
            {
                order = await _orderService.GetOrderByIdAsync(orderId);
                if (order == null || order.Deleted)
                    return (null, ErrorResult($"Ordine {orderId} non trovato."));

                var sync = await _syncService.GetOrCreateAsync(order, FicSyncStatus.Pending, UploadSource.Manual);

                if (sync.Status == FicSyncStatus.Uploaded && sync.DocumentId > 0)
                    return (sync, GetExistingResult(sync));

                if (sync.Status == FicSyncStatus.Voided && sync.DocumentId > 0)
                    return (sync, ErrorResult(
                        $"Questo ordine ha già il documento FiC #{GetDocumentNumber(sync)} annullato in chiusura. " +
                        $"Solo l'ordine {order.CustomOrderNumber} richiede un nuovo documento."));

                // Reset attempt budget if previous run was abandoned or skipped: explicit admin retry deserves a fresh budget.
                if (sync.Status == FicSyncStatus.Abandoned || sync.Status == FicSyncStatus.Skipped)
                    sync.Attempts = 0;

                sync.Status = FicSyncStatus.Pending;
                var result = await ExportRecordAsync(sync, order, settings, UploadSource.Manual);
                return (sync, result);
            }
            finally
            {
                semaphore.Release();
            }
        }

        #endregion Upload

        #endregion Methods
    }
}
