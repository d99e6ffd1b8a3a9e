// Stand-in for nopCommerce (not the real framework): plug-in contracts, descriptors, the descriptor registry and the plug-in service.
using System.Reflection;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;

namespace Nop.Services.Plugins;

public interface IPlugin
{
    PluginDescriptor PluginDescriptor { get; set; }
    string GetConfigurationPageUrl();
    Task InstallAsync();
    Task UninstallAsync();
    Task UpdateAsync(string currentVersion, string targetVersion);
}

public abstract class BasePlugin : IPlugin
{
    public virtual PluginDescriptor PluginDescriptor { get; set; }

    public virtual string GetConfigurationPageUrl() => null;

    public virtual Task InstallAsync() => Task.CompletedTask;

    public virtual Task UninstallAsync() => Task.CompletedTask;

    public virtual Task UpdateAsync(string currentVersion, string targetVersion) => Task.CompletedTask;
}

public interface IMiscPlugin : IPlugin
{
}

public enum LoadPluginsMode
{
    /// <summary>
    /// Only this mode exists here; nopCommerce also has modes for all plug-ins and for uninstalled
    /// ones.
    /// </summary>
    InstalledOnly = 10
}

public class PluginDescriptor
{
    public string SystemName { get; set; }
    public string FriendlyName { get; set; }
    public string Version { get; set; }
    public int DisplayOrder { get; set; }
    public bool Installed { get; set; }
    public Type PluginType { get; set; }

    /// <summary>The plug-in object: the registered service if any, else a new instance built from the services.</summary>
    public T Instance<T>(IServiceProvider serviceProvider) where T : class, IPlugin
    {
        var instance = (serviceProvider.GetService(PluginType) ?? ActivatorUtilities.CreateInstance(serviceProvider, PluginType)) as T;
        if (instance != null)
            instance.PluginDescriptor = this;

        return instance;
    }

    /// <summary>Reads a plugin.json file; the plug-in type is the assembly's (first) concrete IPlugin.</summary>
    public static PluginDescriptor FromJson(string path, Assembly assembly)
    {
        using var document = JsonDocument.Parse(File.ReadAllText(path));
        var root = document.RootElement;
        string text(string name) => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

        return new PluginDescriptor
        {
            FriendlyName = text("FriendlyName"),
            SystemName = text("SystemName"),
            Version = text("Version"),
            DisplayOrder = root.TryGetProperty("DisplayOrder", out var order) && order.ValueKind == JsonValueKind.Number ? order.GetInt32() : 0,
            PluginType = assembly?.GetTypes().FirstOrDefault(type => typeof(IPlugin).IsAssignableFrom(type) && type.IsClass && !type.IsAbstract)
        };
    }
}

/// <summary>
/// The plug-ins the host knows about (it adds them); which are installed, and with which version, is read back from the
/// database on start.
/// </summary>
public static class PluginRegistry
{
    public const string InstalledSettingKey = "plugins.installed";

    private static readonly List<PluginDescriptor> _descriptors = [];
    private static readonly Dictionary<string, string> _installedVersions = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Lock _lock = new();

    public static IReadOnlyList<PluginDescriptor> Descriptors
    {
        get
        {
            lock (_lock)
                return _descriptors.ToList();
        }
    }

    public static void Add(PluginDescriptor descriptor)
    {
        lock (_lock)
        {
            if (_descriptors.Contains(descriptor))
                return;

            _descriptors.RemoveAll(known => string.Equals(known.SystemName, descriptor.SystemName, StringComparison.OrdinalIgnoreCase));
            descriptor.Installed |= _installedVersions.ContainsKey(descriptor.SystemName);
            _descriptors.Add(descriptor);
        }
    }

    /// <summary>The version a plug-in was installed, or last updated, with.</summary>
    internal static string InstalledVersion(string systemName)
    {
        lock (_lock)
            return _installedVersions.GetValueOrDefault(systemName);
    }

    /// <summary>Marks plug-ins installed from entries "SystemName:Version"; returns all the entries to store.</summary>
    internal static IList<string> MarkInstalled(IEnumerable<string> entries)
    {
        lock (_lock)
        {
            foreach (var entry in entries.Select(entry => entry.Split(':', 2)).Where(entry => !string.IsNullOrWhiteSpace(entry[0])))
                _installedVersions[entry[0]] = entry.ElementAtOrDefault(1);
            foreach (var descriptor in _descriptors)
                descriptor.Installed |= _installedVersions.ContainsKey(descriptor.SystemName);

            return Entries();
        }
    }

    internal static IList<string> MarkUninstalled(string systemName)
    {
        lock (_lock)
        {
            _installedVersions.Remove(systemName);
            foreach (var descriptor in _descriptors.Where(descriptor => string.Equals(descriptor.SystemName, systemName, StringComparison.OrdinalIgnoreCase)))
                descriptor.Installed = false;

            return Entries();
        }
    }

    private static IList<string> Entries() =>
        _installedVersions.OrderBy(installed => installed.Key, StringComparer.OrdinalIgnoreCase).Select(installed => $"{installed.Key}:{installed.Value}").ToList();
}

public interface IPluginService
{
    Task<PluginDescriptor> GetPluginDescriptorBySystemNameAsync<TPlugin>(string systemName,
        LoadPluginsMode loadMode = LoadPluginsMode.InstalledOnly) where TPlugin : class, IPlugin;
}

public class PluginService : IPluginService
{
    public Task<PluginDescriptor> GetPluginDescriptorBySystemNameAsync<TPlugin>(string systemName,
        LoadPluginsMode loadMode = LoadPluginsMode.InstalledOnly) where TPlugin : class, IPlugin
    {
        // No customer, store or group filter applies; nopCommerce's method takes those as further
        // arguments.
        var descriptor = PluginRegistry.Descriptors.FirstOrDefault(known =>
            string.Equals(known.SystemName, systemName, StringComparison.OrdinalIgnoreCase)
            && known.PluginType != null && typeof(TPlugin).IsAssignableFrom(known.PluginType)
            && (loadMode != LoadPluginsMode.InstalledOnly || known.Installed));

        return Task.FromResult(descriptor);
    }
}
