// Stand-in for nopCommerce (not the real framework): payment method contract and the payment plug-in manager.
using Microsoft.Extensions.DependencyInjection;
using Nop.Services.Plugins;

namespace Nop.Services.Payments;

public interface IPaymentMethod : IPlugin
{
}

public interface IPaymentPluginManager
{
    Task<IList<IPaymentMethod>> LoadAllPluginsAsync(int storeId = 0);
    Task<IPaymentMethod> LoadPluginBySystemNameAsync(string systemName);
}

/// <summary>The payment methods are the IPaymentMethod services registered in DI (the stand-in has no per-store plug-in limits).</summary>
public class PaymentPluginManager(IServiceProvider serviceProvider) : IPaymentPluginManager
{
    public Task<IList<IPaymentMethod>> LoadAllPluginsAsync(int storeId = 0)
    {
        IList<IPaymentMethod> methods = serviceProvider.GetServices<IPaymentMethod>()
            .OrderBy(method => method.PluginDescriptor?.DisplayOrder ?? 0)
            .ToList();
        return Task.FromResult(methods);
    }

    public async Task<IPaymentMethod> LoadPluginBySystemNameAsync(string systemName)
    {
        return (await LoadAllPluginsAsync()).FirstOrDefault(method =>
            string.Equals(method.PluginDescriptor?.SystemName, systemName, StringComparison.OrdinalIgnoreCase));
    }
}
