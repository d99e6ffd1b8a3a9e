// Stand-in for nopCommerce (not the real framework): service registration, start-up and plug-in installation.
using System.Reflection;
using FluentMigrator;
using FluentMigrator.Runner;
using LinqToDB;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Domain.Cms;
using Nop.Core.Domain.Configuration;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Tax;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Data.Migrations;
using Nop.Services.Attributes;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Events;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Media;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Services.Security;
using Nop.Services.Stores;

namespace Nop.Web.Framework.Infrastructure.Extensions;

public static class HttpClientBuilderExtensions
{
    /// <summary>The stand-in configures no proxy: the builder is returned as it is.</summary>
    public static IHttpClientBuilder WithProxy(this IHttpClientBuilder httpClientBuilder) => httpClientBuilder;
}

public static class NopStandInExtensions
{
    private static T LoadSettings<T>(IServiceProvider services) where T : ISettings, new() =>
        services.GetRequiredService<ISettingService>().LoadSettingAsync<T>().GetAwaiter().GetResult();

    private static bool IsConcrete(Type type) => type.IsClass && !type.IsAbstract && !type.ContainsGenericParameters;

    /// <summary>
    /// Registers the stand-in's data access (SQLite through linq2db) and services, then the INopStartup and
    /// IConsumer&lt;T&gt; implementations of the assemblies built on Nop.
    /// </summary>
    public static IServiceCollection AddNopStandIn(this IServiceCollection services, IConfiguration configuration, string connectionString)
    {
        services.AddHttpContextAccessor();
        services.AddMemoryCache();
        services.AddSingleton<IStaticCacheManager, MemoryCacheManager>();

        services.AddScoped(_ => new NopDataConnection(connectionString));
        services.AddScoped(typeof(IRepository<>), typeof(EntityRepository<>));
        services.AddScoped<INopFileProvider>(provider =>
            new NopFileProvider(provider.GetService<IHostEnvironment>()?.ContentRootPath ?? Directory.GetCurrentDirectory()));

        services.AddScoped<IWebHelper, WebHelper>();
        services.AddScoped<IWorkContext, WorkContext>();
        services.AddScoped<IStoreContext, StoreContext>();
        services.AddScoped<IEventPublisher, EventPublisher>();
        services.AddScoped<ISettingService, SettingService>();
        services.AddScoped<ILanguageService, LanguageService>();
        services.AddScoped<ILocalizationService, LocalizationService>();
        services.AddScoped<ILocalizedEntityService, LocalizedEntityService>();
        services.AddScoped<IAddressService, AddressService>();
        services.AddScoped<IGenericAttributeService, GenericAttributeService>();
        services.AddScoped(typeof(IAttributeService<,>), typeof(AttributeService<,>));
        services.AddScoped(typeof(IAttributeParser<,>), typeof(AttributeParser<,>));
        services.AddScoped<ICustomerService, CustomerService>();
        services.AddScoped<ICountryService, CountryService>();
        services.AddScoped<IStateProvinceService, StateProvinceService>();
        services.AddScoped<ICurrencyService, CurrencyService>();
        services.AddScoped<IProductService, ProductService>();
        services.AddScoped<IStoreService, StoreService>();
        services.AddScoped<IOrderService, OrderService>();
        services.AddScoped<IOrderProcessingService, OrderProcessingService>();
        services.AddScoped<IGiftCardService, GiftCardService>();
        services.AddScoped<IRewardPointService, RewardPointService>();
        services.AddScoped<IDateTimeHelper>(_ => new DateTimeHelper(configuration));
        services.AddScoped<ILogger, DefaultLogger>();
        services.AddScoped<IDownloadService, DownloadService>();
        services.AddScoped<IScheduleTaskService, ScheduleTaskService>();
        services.AddScoped<IPermissionService, PermissionService>();
        services.AddScoped<IEmailAccountService, EmailAccountService>();
        services.AddScoped<IMessageTemplateService, MessageTemplateService>();
        services.AddScoped<IMessageTokenProvider, MessageTokenProvider>();
        services.AddScoped<IWorkflowMessageService, WorkflowMessageService>();
        services.AddScoped<INotificationService, NotificationService>();
        services.AddScoped<IPaymentPluginManager, PaymentPluginManager>();
        services.AddScoped<IPluginService, PluginService>();

        // Only these four settings classes can be injected here; nopCommerce registers every
        // ISettings class it finds, each loaded for the current store.
        services.AddScoped(LoadSettings<WidgetSettings>);
        services.AddScoped(LoadSettings<CurrencySettings>);
        services.AddScoped(LoadSettings<EmailAccountSettings>);
        services.AddScoped(LoadSettings<TaxSettings>);

        var types = NopAssemblies.Types.Where(IsConcrete).ToList();

        foreach (var startup in types.Where(typeof(INopStartup).IsAssignableFrom)
                     .Select(type => (INopStartup)Activator.CreateInstance(type)).OrderBy(startup => startup.Order))
        {
            startup.ConfigureServices(services, configuration);
            // Kept as singletons so UseNopStandIn configures the pipeline with these same
            // instances; nopCommerce finds and creates the startup types again for that step.
            services.AddSingleton(startup);
        }

        foreach (var type in types)
        {
            foreach (var consumer in type.GetInterfaces().Where(contract =>
                         contract.IsGenericType && contract.GetGenericTypeDefinition() == typeof(IConsumer<>)))
                services.AddScoped(consumer, type);
        }

        return services;
    }

    /// <summary>Sets the engine's root provider, creates the stand-in's own tables if missing and reads back the installed plug-ins.</summary>
    public static async Task StartNopStandInAsync(this IServiceProvider services)
    {
        EngineContext.SetRootProvider(services);

        using var scope = services.CreateScope();
        var dataConnection = scope.ServiceProvider.GetRequiredService<NopDataConnection>();
        var createTable = typeof(NopStandInExtensions).GetMethod(nameof(CreateTableIfMissingAsync), BindingFlags.NonPublic | BindingFlags.Static);
        // Tables are only created where missing, from the entity classes of BaseEntity's assembly,
        // so an existing table never gains a column added later to its entity; nopCommerce builds
        // its schema through migrations instead.
        foreach (var entityType in typeof(BaseEntity).Assembly.GetTypes().Where(type => IsConcrete(type) && typeof(BaseEntity).IsAssignableFrom(type)))
            await (Task)createTable!.MakeGenericMethod(entityType).Invoke(null, [dataConnection])!;

        var installed = await scope.ServiceProvider.GetRequiredService<ISettingService>().GetSettingAsync(PluginRegistry.InstalledSettingKey);
        // Blank entries are dropped and each one is trimmed; nopCommerce keeps the installed list
        // in a plugins.json file rather than in a setting.
        PluginRegistry.MarkInstalled((installed?.Value ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
    }

    private static Task CreateTableIfMissingAsync<TEntity>(NopDataConnection dataConnection) where TEntity : BaseEntity =>
        dataConnection.CreateTableAsync<TEntity>(tableOptions: TableOptions.CreateIfNotExists);

    /// <summary>Sets the engine's root provider and lets every INopStartup configure the request pipeline.</summary>
    public static void UseNopStandIn(this IApplicationBuilder app)
    {
        EngineContext.SetRootProvider(app.ApplicationServices);
        foreach (var startup in app.ApplicationServices.GetServices<INopStartup>().OrderBy(startup => startup.Order))
            startup.Configure(app);
    }

    /// <summary>
    /// Installs a plug-in once: runs the [NopMigration] migrations of its assembly, calls its InstallAsync and records its
    /// system name and version in the setting "plugins.installed". An installed plug-in whose version differs from the
    /// recorded one is updated: its UpdateAsync is called and the new version recorded.
    /// </summary>
    public static async Task InstallPluginAsync(this IServiceProvider services, PluginDescriptor descriptor)
    {
        ArgumentNullException.ThrowIfNull(descriptor?.PluginType);

        PluginRegistry.Add(descriptor);
        var installedVersion = PluginRegistry.InstalledVersion(descriptor.SystemName);
        if (descriptor.Installed && installedVersion == descriptor.Version)
            return;

        using var scope = services.CreateScope();
        var plugin = descriptor.Instance<IPlugin>(scope.ServiceProvider);
        if (descriptor.Installed)
            await plugin.UpdateAsync(installedVersion, descriptor.Version);
        else
        {
            RunMigrations(scope.ServiceProvider.GetRequiredService<NopDataConnection>().ConnectionString, descriptor.PluginType.Assembly);
            await plugin.InstallAsync();
            descriptor.Installed = true;
        }

        await SaveInstalledAsync(scope.ServiceProvider, PluginRegistry.MarkInstalled([$"{descriptor.SystemName}:{descriptor.Version}"]));
    }

    /// <summary>
    /// Uninstalls a plug-in: calls its UninstallAsync, runs its migrations down and removes its system name from the
    /// setting "plugins.installed".
    /// </summary>
    public static async Task UninstallPluginAsync(this IServiceProvider services, PluginDescriptor descriptor)
    {
        PluginRegistry.Add(descriptor);
        if (!descriptor.Installed)
            return;

        using var scope = services.CreateScope();
        await descriptor.Instance<IPlugin>(scope.ServiceProvider).UninstallAsync();
        RunMigrations(scope.ServiceProvider.GetRequiredService<NopDataConnection>().ConnectionString, descriptor.PluginType.Assembly, false);
        await SaveInstalledAsync(scope.ServiceProvider, PluginRegistry.MarkUninstalled(descriptor.SystemName));
    }

    private static async Task SaveInstalledAsync(IServiceProvider scopeServices, IList<string> systemNames)
    {
        var installed = string.Join(",", systemNames);
        var settingRepository = scopeServices.GetRequiredService<IRepository<Setting>>();
        var setting = await settingRepository.Table.FirstOrDefaultAsync(row => row.Name == PluginRegistry.InstalledSettingKey && row.StoreId == 0);
        if (setting == null)
            await settingRepository.InsertAsync(new Setting { Name = PluginRegistry.InstalledSettingKey, Value = installed }, false);
        else
        {
            setting.Value = installed;
            await settingRepository.UpdateAsync(setting, false);
        }
    }

    private static void RunMigrations(string connectionString, Assembly assembly, bool up = true)
    {
        var conventions = new MigrationRunnerConventions
        {
            TypeIsMigration = type => typeof(IMigration).IsAssignableFrom(type) && type.GetCustomAttribute<NopMigrationAttribute>() != null
        };

        using var migrationServices = new ServiceCollection()
            .AddFluentMigratorCore()
            .ConfigureRunner(runner => runner
                .AddSQLite()
                .WithGlobalConnectionString(connectionString)
                .WithRunnerConventions(conventions)
                .ScanIn(assembly).For.Migrations())
            .BuildServiceProvider(false);

        var runner = migrationServices.GetRequiredService<IMigrationRunner>();
        if (up)
            runner.MigrateUp();
        else
            runner.MigrateDown(0);
    }
}
