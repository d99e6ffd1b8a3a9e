// Stand-in for nopCommerce (not the real framework): engine context, startup contract, file provider and the scan for Nop-based assemblies.
using System.Reflection;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Nop.Core.Infrastructure;

public interface IEngine
{
    T Resolve<T>() where T : class;
}

public static class EngineContext
{
    private static readonly NopEngine _engine = new();

    public static IEngine Current => _engine;

    /// <summary>Sets the application's root service provider (done by the stand-in's start methods).</summary>
    internal static void SetRootProvider(IServiceProvider serviceProvider) => _engine.RootProvider = serviceProvider;

    private sealed class NopEngine : IEngine
    {
        public IServiceProvider RootProvider { get; set; }

        public T Resolve<T>() where T : class
        {
            if (RootProvider == null)
                throw new InvalidOperationException("The engine has no service provider yet: call StartNopStandInAsync or UseNopStandIn first.");

            // The current request's services when there is a request, else the root provider.
            var requestServices = RootProvider.GetService<IHttpContextAccessor>()?.HttpContext?.RequestServices;
            return (requestServices ?? RootProvider).GetService<T>();
        }
    }
}

public interface INopStartup
{
    void ConfigureServices(IServiceCollection services, IConfiguration configuration);
    void Configure(IApplicationBuilder application);
    int Order { get; }
}

public interface INopFileProvider
{
    string MapPath(string path);
    string Combine(params string[] paths);
    void CreateDirectory(string path);
    bool DirectoryExists(string path);
    bool FileExists(string filePath);
    string GetFileName(string path);
    Task<byte[]> ReadAllBytesAsync(string filePath);
    Task WriteAllBytesAsync(string filePath, byte[] bytes);
}

/// <summary>File access rooted at the host's content root ("~/x" maps to content-root/x).</summary>
public class NopFileProvider(string rootPath) : INopFileProvider
{
    public string MapPath(string path)
    {
        var relative = (path ?? string.Empty).TrimStart('~').Replace('\\', '/').TrimStart('/');
        return Path.Combine(rootPath, relative.Replace('/', Path.DirectorySeparatorChar));
    }

    public string Combine(params string[] paths) => Path.Combine(paths);

    public void CreateDirectory(string path) => Directory.CreateDirectory(path);

    public bool DirectoryExists(string path) => Directory.Exists(path);

    public bool FileExists(string filePath) => File.Exists(filePath);

    public string GetFileName(string path) => Path.GetFileName(path);

    public Task<byte[]> ReadAllBytesAsync(string filePath) => File.ReadAllBytesAsync(filePath);

    public Task WriteAllBytesAsync(string filePath, byte[] bytes) => File.WriteAllBytesAsync(filePath, bytes);
}

/// <summary>Finds the assemblies that build on the stand-in: loaded ones and those the app's dependency file names.</summary>
internal static class NopAssemblies
{
    private static readonly Lazy<IReadOnlyList<Assembly>> _assemblies = new(Find);

    public static IReadOnlyList<Assembly> All => _assemblies.Value;

    public static IEnumerable<Type> Types => All.SelectMany(assembly =>
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException exception)
        {
            // A type that fails to load is skipped and the assembly's other types are kept, where
            // nopCommerce's type finder throws an exception built from the loader messages.
            return exception.Types.Where(type => type != null);
        }
    });

    private static bool UsesNop(Assembly assembly) => assembly == typeof(NopAssemblies).Assembly ||
        assembly.GetReferencedAssemblies().Any(name => name.Name == typeof(NopAssemblies).Assembly.GetName().Name);

    private static IReadOnlyList<Assembly> Find()
    {
        // Libraries of the app's .deps.json that depend on "Nop" (e.g. a plug-in project the host references).
        foreach (var name in DependentLibraryNames())
        {
            try
            {
                Assembly.Load(new AssemblyName(name));
            }
            catch (Exception exception) when (exception is FileNotFoundException or FileLoadException or BadImageFormatException)
            {
            }
        }

        return AppDomain.CurrentDomain.GetAssemblies().Where(assembly => !assembly.IsDynamic && UsesNop(assembly)).ToList();
    }

    private static IEnumerable<string> DependentLibraryNames()
    {
        var nopName = typeof(NopAssemblies).Assembly.GetName().Name;
        var depsFiles = (AppContext.GetData("APP_CONTEXT_DEPS_FILES") as string ?? string.Empty)
            .Split(';', StringSplitOptions.RemoveEmptyEntries);

        foreach (var depsFile in depsFiles.Where(File.Exists))
        {
            using var document = JsonDocument.Parse(File.ReadAllText(depsFile));
            if (!document.RootElement.TryGetProperty("targets", out var targets))
                continue;

            foreach (var target in targets.EnumerateObject())
            foreach (var library in target.Value.EnumerateObject())
            {
                if (library.Value.TryGetProperty("dependencies", out var dependencies) &&
                    dependencies.EnumerateObject().Any(dependency => dependency.Name == nopName))
                    yield return library.Name.Split('/')[0];
            }
        }
    }
}
