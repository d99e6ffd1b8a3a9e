using MelveVo.Plugin.Misc.FattureInCloud.Factories;
using MelveVo.Plugin.Misc.FattureInCloud.Logger;
using MelveVo.Plugin.Misc.FattureInCloud.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Infrastructure;
using Nop.Web.Framework.Infrastructure.Extensions;

namespace MelveVo.Plugin.Misc.FattureInCloud.Infrastructure;

/// <summary>
/// Registration dependencies
/// </summary>
public class NopStartup : INopStartup
{
    /// <summary>
    /// Add and configure any of the middleware
    /// </summary>
    /// <param name="application">Builder for configuring an application's request pipeline</param>
    public void Configure(IApplicationBuilder application)
    {
    }

    /// <summary>
    /// Add services to the application and configure service provider
    /// </summary>
    /// <param name="services">Collection of service descriptors</param>
    /// <param name="configuration">Configuration root of the application</param>
    public void ConfigureServices(IServiceCollection services, IConfiguration configuration)
    {
        services.AddHttpClient<FicHttpClient>()
            .WithProxy();

        services.AddScoped<IFattureInCloudService, FattureInCloudService>();
        services.AddScoped<IFicOrderSyncService, FicOrderSyncService>();
        services.AddScoped<IFicLogService, FicLogService>();
        services.AddScoped<IFicTaxMappingService, FicTaxMappingService>();
        services.AddScoped<IFicStateService, FicStateService>();

        services.AddScoped<FicInvoiceBuilder>();

        services.AddScoped<FicModelFactory>();

        services.AddScoped<TestDataPlugin>();

        services.AddScoped<ZENDATRALogger>(_ => new ZENDATRALogger(true));
    }

    /// <summary>
    /// Gets order of this startup configuration implementation
    /// </summary>
    public int Order => 3000;
}
