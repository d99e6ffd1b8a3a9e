using System.Threading.Tasks;
using MelveVo.Plugin.Misc.FattureInCloud.Api;
using MelveVo.Plugin.Misc.FattureInCloud.Models;
using Nop.Services.Messages;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Filters;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Misc.FattureInCloud.Controllers
{
    public partial class FattureInCloudSettingsController : BaseAdminController
    {
        public async Task TestConnectionAsync(int storeScope)
        {
            var (company, companyInfo, error) = await _m_api.TestConnectionAsync(storeScope);
            if (!string.IsNullOrEmpty(error))
            {
                var locale = await _m_locales.GetResourceAsync(b.a(b.a("XX:c^ZEsE]DdCSXXk`GXG[jbJdK", 135), 61045u));
                _m_notification.ErrorNotification(string.Format(locale, error));
                return;
            }

            if (company == null)
            {
                var locale = await _m_locales.GetResourceAsync(b.a(b.a("Fv=>ZdufVoa:m[b~vDeFxz\"hqlhv|sKxynw{m", 135), 60042u));
                _m_notification.WarningNotification(locale);
                return;
            }

            var localeSuccess = await _m_locales.GetResourceAsync(b.a(b.a("KW?F\"Z8CQ[8A=82nA`NL_\"@<AaS7]aT", 135), 60843u));
            _m_notification.SuccessNotification(string.Format(localeSuccess,
                companyInfo?.Name ?? company.Name,
                companyInfo?.FicPlanName ?? company.FicPlan ?? b.a(b.a("LO", 79), 61170u)));
        }
    }
}
