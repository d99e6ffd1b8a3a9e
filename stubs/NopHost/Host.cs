// Stand-in host for nopCommerce (not the real application): the shop's data from JSON, the payment methods it names,
// the schedule task runner and the widget zones.
using System.Reflection;
using System.Text.Json;
using LinqToDB;
using Nop.Core;
using Nop.Core.Domain.Cms;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Core.Domain.Stores;
using Nop.Data;
using Nop.Services.Cms;
using Nop.Services.Events;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;

namespace NopHost;

/// <summary>A payment method of the shop, known by its system name only.</summary>
public class ShopPaymentMethod : IPaymentMethod
{
    public PluginDescriptor PluginDescriptor { get; set; }
    public Task InstallAsync() => Task.CompletedTask;
    public Task UninstallAsync() => Task.CompletedTask;
    public Task UpdateAsync(string currentVersion, string targetVersion) => Task.CompletedTask;
    public string GetConfigurationPageUrl() => null;
}

/// <summary>
/// The shop's data: entity rows by entity type name (inserted in file order into empty tables, so row n gets id n)
/// and the payment methods.
/// </summary>
public class ShopData
{
    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };

    public Dictionary<string, JsonElement> Entities { get; set; } = [];
    public List<PluginDescriptor> PaymentMethodDescriptors { get; set; } = [];
    public IEnumerable<ShopPaymentMethod> PaymentMethods => PaymentMethodDescriptors.Select(descriptor => new ShopPaymentMethod { PluginDescriptor = descriptor });

    public static ShopData Read(string path)
    {
        var json = JsonDocument.Parse(File.ReadAllText(path)).RootElement;
        return new ShopData
        {
            Entities = json.GetProperty("Entities").EnumerateObject().ToDictionary(entity => entity.Name, entity => entity.Value),
            PaymentMethodDescriptors = json.GetProperty("PaymentMethods").Deserialize<List<PluginDescriptor>>(Options)
        };
    }

    /// <summary>Adds the shop's data to a new database; false when the database already holds a shop.</summary>
    public async Task<bool> SeedAsync(IServiceProvider services)
    {
        using var scope = services.CreateScope();
        if (await scope.ServiceProvider.GetRequiredService<IRepository<Store>>().Table.AnyAsync())
            return false;

        var insert = typeof(ShopData).GetMethod(nameof(InsertAsync), BindingFlags.NonPublic | BindingFlags.Static);
        foreach (var (name, rows) in Entities)
        {
            var type = typeof(BaseEntity).Assembly.GetTypes().Single(type => type.Name == name && typeof(BaseEntity).IsAssignableFrom(type));
            await (Task)insert!.MakeGenericMethod(type).Invoke(null, [scope.ServiceProvider, rows])!;
        }

        return true;
    }

    /// <summary>Raises the order-placed event for each order the shop's data added.</summary>
    public static async Task RaiseOrdersPlacedAsync(IServiceProvider services)
    {
        using var scope = services.CreateScope();
        var eventPublisher = scope.ServiceProvider.GetRequiredService<IEventPublisher>();
        foreach (var order in scope.ServiceProvider.GetRequiredService<IRepository<Order>>().Table.OrderBy(order => order.Id).ToList())
            await eventPublisher.PublishAsync(new OrderPlacedEvent(order));
    }

    private static async Task InsertAsync<TEntity>(IServiceProvider services, JsonElement rows) where TEntity : BaseEntity
    {
        var repository = services.GetRequiredService<IRepository<TEntity>>();
        foreach (var entity in rows.Deserialize<List<TEntity>>(Options))
            await repository.InsertAsync(entity, false);
    }
}

/// <summary>Runs the enabled schedule tasks when they are due ("Nop:TaskTickSeconds" between checks, 0 = never).</summary>
public class TaskRunner(IServiceProvider services, IConfiguration configuration, ILogger<TaskRunner> logger) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var tick = TimeSpan.FromSeconds(configuration.GetValue("Nop:TaskTickSeconds", 30));
        if (tick <= TimeSpan.Zero)
            return;

        while (!stoppingToken.IsCancellationRequested)
        {
            await Task.Delay(tick, stoppingToken);
            using var scope = services.CreateScope();
            var taskService = scope.ServiceProvider.GetRequiredService<IScheduleTaskService>();
            foreach (var task in await taskService.GetAllTasksAsync())
            {
                if (!task.Enabled || task.LastStartUtc?.AddSeconds(task.Seconds) > DateTime.UtcNow)
                    continue;

                await RunAsync(scope.ServiceProvider, task, logger);
            }
        }
    }

    /// <summary>Runs one schedule task now, keeping its start, end and success times.</summary>
    public static async Task RunAsync(IServiceProvider scopeServices, ScheduleTask task, ILogger logger)
    {
        task.LastStartUtc = DateTime.UtcNow;
        try
        {
            var type = AppDomain.CurrentDomain.GetAssemblies().Select(assembly => assembly.GetType(task.Type)).First(type => type != null);
            await ((IScheduleTask)ActivatorUtilities.CreateInstance(scopeServices, type)).ExecuteAsync();
            task.LastSuccessUtc = DateTime.UtcNow;
        }
        catch (Exception exception)
        {
            logger.LogError(exception, "Task {Name} failed", task.Name);
        }

        task.LastEndUtc = DateTime.UtcNow;
        await scopeServices.GetRequiredService<IScheduleTaskService>().UpdateTaskAsync(task);
    }
}

/// <summary>The view components the active widget plug-ins show in a zone.</summary>
public static class WidgetZones
{
    public static async Task<IList<Type>> GetComponentsAsync(IServiceProvider services, string widgetZone)
    {
        var active = services.GetRequiredService<WidgetSettings>().ActiveWidgetSystemNames;
        var components = new List<Type>();
        foreach (var descriptor in PluginRegistry.Descriptors.Where(descriptor => descriptor.Installed && active.Contains(descriptor.SystemName)))
        {
            if (descriptor.Instance<IPlugin>(services) is IWidgetPlugin plugin && (await plugin.GetWidgetZonesAsync()).Contains(widgetZone))
                components.Add(plugin.GetWidgetViewComponent(widgetZone));
        }

        return components;
    }
}
