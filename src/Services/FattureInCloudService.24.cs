using MelveVo.Plugin.Misc.FattureInCloud.Domain;

namespace MelveVo.Plugin.Misc.FattureInCloud.Services;

public partial class FattureInCloudService : IFattureInCloudService
{
    #region Methods

    /// <inheritdoc />
    public async Task<(FicOrderSync Sync, string Error)> RetryEInvoiceAsync(int orderId)
    {
        var sync = await _syncRepository.GetByOrderIdAsync(orderId);
        if (sync is null || sync.DocumentId <= 0 || sync.Status is not (FicSyncStatus.Uploaded or FicSyncStatus.Voided))
            return (sync, "FattureInCloud.EInvoice.RetryUnavailable");
        if (sync.EInvoiceState == FicEInvoiceStatus.NotCreated)
            return (sync, "FattureInCloud.EInvoice.RetryWrongStatus");

        var settings = await _settingService.LoadSettingAsync<FattureInCloudSettings>(sync.StoreId);
        if (!await IsEnabledAndConfiguredAsync(settings, sync.StoreId))
            return (sync, "FattureInCloud.Test.NotConfigured");

        var licenseError = await CheckLicenseAsync();
        if (!string.IsNullOrEmpty(licenseError))
            return (sync, licenseError);

        var storeLock = GetStoreLock(sync.StoreId);
        if (!await storeLock.WaitAsync(FattureInCloudDefaults.ManualRunWait))
            return (sync, "FattureInCloud.Save.AlreadyRunning");
        try
        {
            // riallinea lo stato aggiornato dal disco prima dell'invio, per evitare
            // overwrite con la copia in memoria potenzialmente precedente.
            sync = await _syncRepository.GetByOrderIdAsync(orderId);
            if (sync is null || sync.DocumentId <= 0)
                return (sync, "FattureInCloud.EInvoice.RetryUnavailable");
            sync.EInvoiceAttempts = 0;

            var conn = await GetConnectionAsync(settings, sync.StoreId);
            var (success, _, error) = await SendEInvoiceAsync(sync, settings, conn);
            return (sync, success == true ? null : error ?? "FattureInCloud.Test.LoginFailed");
        }
        finally
        {
            storeLock.Release();
        }
    }

    #endregion
}
