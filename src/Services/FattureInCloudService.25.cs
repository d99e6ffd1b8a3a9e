using MelveVo.Plugin.Misc.FattureInCloud.Domain;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Configuration;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Services.Stores;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Misc.FattureInCloud.Services
{
    public partial class FattureInCloudService : IFattureInCloudService
    {
        /// <summary>
        /// Invia a Fatture In Cloud, in modalità elettronica, la nota di credito
        /// già creata per il rimborso indicato.
        /// </summary>
        public async Task<(FicRefundSync Sync, string ErrorMessage)> SendRefundToFicAsync(int refundId)
        {
            var sync = await _refundService.GetRefundByIdAsync(refundId);
            if (sync == null || sync.CreditNoteId <= 0 || sync.Status != FicRefundStatus.Created)
                return (sync, "Originale non ancora sincronizzato.");

            if (sync.EInvoiceState == FicEInvoiceStatus.NotCreated)
                return (sync, "Il rimborso non prevede fattura elettronica.");

            var settings = await _settingService.LoadSettingAsync<FattureInCloudSettings>(sync.StoreId);
            if (!await IsEnabledAndConfiguredAsync(settings, sync.StoreId))
                return (sync, "Plugin non configurato.");
            var licenseError = await CheckLicenseAsync();
            if (!string.IsNullOrEmpty(licenseError))
                return (sync, licenseError);

            var sem = GetStoreLock(sync.StoreId);
            if (!await sem.WaitAsync(FattureInCloudDefaults.ManualRunWait))
                return (sync, "Un'altra operazione è in corso.");
            try
            {
                // Rilettura del rimborso sotto lock: guardia
                // contro doppio invio concorrente.
                sync = await _refundService.GetRefundByIdAsync(refundId);
                if (sync == null || sync.CreditNoteId <= 0)
                    return (sync, "Originale non ancora sincronizzato.");

                sync.EInvoiceAttempts = 0;
                var conn = await GetConnectionAsync(settings, sync.StoreId);
                var (sent, recreated, error) = await SendRefundEInvoiceAsync(sync, settings, conn);
                return (sync, sent == true ? null : (error ?? "Invio non riuscito"));
            }
            finally { sem.Release(); }
        }
    }
}
