using System.Net.Http.Headers;
using System.Net.Mail;
using MelveVo.Plugin.Misc.FattureInCloud.Api;
using MelveVo.Plugin.Misc.FattureInCloud.Domain;
using Nop.Core.Domain.Orders;
using Nop.Services.Catalog;
using Nop.Services.Directory;
using Nop.Services.Orders;

namespace MelveVo.Plugin.Misc.FattureInCloud.Services;

public partial class FattureInCloudService : IFattureInCloudService
{

    private struct CompaniesResult
    {

        public List<FicCompany> result;
    }
}
