using MelveVo.Plugin.Misc.FattureInCloud.Domain;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using System.Collections.Concurrent;

namespace MelveVo.Plugin.Misc.FattureInCloud.Services
{
    public partial class FattureInCloudService : IFattureInCloudService
    {
        public async Task<(FicRefundSync refundSync, string error)> SendSingleRefundNowAsync(int refundId)
        {
            var refundSync = await _refundSyncService.GetRefundByIdAsync(refundId);
            if (refundSync == null)
                return (null, "Rimborso non trovato.");

            if (refundSync.Status == FicRefundStatus.Created)
                return (refundSync, "Nota di credito già emessa.");

            var settings = await _settingService.LoadSettingAsync<FattureInCloudSettings>(refundSync.StoreId);
            if (!await IsEnabledAndConfiguredAsync(settings, refundSync.StoreId))
                return (refundSync, "Impostare il plugin prima dell’utilizzo.");

            // Convalida licenza
            var licenseOk = await CheckLicenseAsync();
            if (!string.IsNullOrEmpty(licenseOk))
                return (refundSync, licenseOk);

            // Semaforo per store
            var storeLock = GetStoreLock(refundSync.StoreId);
            if (!await storeLock.WaitAsync(FattureInCloudDefaults.ManualRunWait))
                return (refundSync, "Sincronizzazione in corso, riprova tra poco.");

            try
            {
                // Ricarica e verifica stato corrente (evita doppioni se nel frattempo è partito il job)
                refundSync = await _refundSyncService.GetRefundByIdAsync(refundId);
                if (refundSync == null)
                    return (null, "Rimborso non trovato.");

                if (refundSync.Status == FicRefundStatus.Created)
                    return (refundSync, "Nota di credito già emessa.");

                // Attendibilmente portiamo in Pending per il singolo tentativo manuale
                if (refundSync.Status != FicRefundStatus.Failed)
                    refundSync.Attempts = 0;

                refundSync.Status = FicRefundStatus.Pending;

                var conn = await GetConnectionAsync(settings, refundSync.StoreId);

                var (isSuccessfull, notes) = await SendRefundAsync(refundSync, settings, conn, UploadSource.Manual);
                return (refundSync, (isSuccessfull == true) ? null : refundSync.LastError ?? "Errore durante l’invio della nota di credito.");
            }
            finally
            {
                storeLock.Release();
            }
        }
    }
}
