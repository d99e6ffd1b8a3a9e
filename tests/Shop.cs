/*
 * Builds one in-process environment shared by every test. The shop host with the plug-in, the
 * Fatture in Cloud API and the licence server each run as a WebApplicationFactory, and the shop's
 * outgoing HTTP is routed by host name to the other two in memory. Helpers reset settings, post
 * admin forms, place orders and read records and API documents. They also invoke the export
 * service's internal methods by reflection, starting past its licence check. Form scrapes a page's
 * fields so a test can post them back with changes.
 */
extern alias ficapi;
extern alias licence;
extern alias nophost;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json.Nodes;
using MelveVo.Plugin.Misc.FattureInCloud;
using MelveVo.Plugin.Misc.FattureInCloud.Domain;
using MelveVo.Plugin.Misc.FattureInCloud.Services;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Core.Domain.Stores;
using Nop.Services.Configuration;
using Nop.Services.Orders;
using Nop.Services.ScheduleTasks;
using Nop.Services.Stores;

namespace Tests;

/// <summary>
/// xUnit gives every class tagged with this collection the same Shop, created once and disposed
/// after the last test.
/// </summary>
[CollectionDefinition(nameof(Shop))]
public class ShopCollection : ICollectionFixture<Shop>;

/// <summary>
/// The shop as it runs: the nopCommerce stand-in host with the plug-in installed, the Fatture in Cloud stand-in and the
/// licence-server stand-in, joined in memory. One for all tests, which run one after the other.
/// </summary>
public sealed class Shop : IDisposable
{
    /// <summary>
    /// The same token is saved for the plug-in by ConnectAsync and sent by the Api client, so both
    /// sides reach the same company's data.
    /// </summary>
    public const string ManualToken = "a/manual-token-0123456789abcdef";
    public const int CompanyId = 1001;

    public readonly WebApplicationFactory<ficapi::Program> FicApi = new();
    public readonly WebApplicationFactory<licence::Program> LicenceServer = new();
    public readonly WebApplicationFactory<nophost::Program> Host;
    public readonly HttpClient Admin;
    public readonly HttpClient Api;

    public Shop()
    {
        // The variables are set before the host is built so the plug-in targets these host names,
        // which Router maps back to the in-memory servers.
        Environment.SetEnvironmentVariable(FattureInCloudDefaults.ApiBaseUrlVariable, "http://fic.test");
        Environment.SetEnvironmentVariable(TestDataPlugin.LicenseServerVariable, "http://licence.test");
        // A fresh temp folder keeps this host's data apart from other runs.
        var dataFolder = Directory.CreateTempSubdirectory("nophost").FullName;
        Host = new WebApplicationFactory<nophost::Program>().WithWebHostBuilder(builder =>
        {
            builder.UseSetting("Nop:DataFolder", dataFolder);
            builder.UseSetting("Nop:TaskTickSeconds", "0");
            // Every HttpClient the host creates gets Router as its primary handler, so the
            // plug-in's calls reach the in-memory servers.
            builder.ConfigureTestServices(services => services.ConfigureHttpClientDefaults(client =>
                client.ConfigurePrimaryHttpMessageHandler(() => new Router(FicApi.Server, LicenceServer.Server))));
        });
        // Redirects are not followed so PlaceOrderAsync can read the new order id from the
        // Location header.
        Admin = Host.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        Api = FicApi.CreateClient();
        // Api reads the API directly, bypassing the plug-in.
        Api.DefaultRequestHeaders.Authorization = new("Bearer", ManualToken);
    }

    /// <summary>Sends the plug-in's calls to the stand-in their host name stands for.</summary>
    private sealed class Router(TestServer ficApi, TestServer licenceServer) : HttpMessageHandler
    {
        private readonly HttpMessageInvoker _ficApi = new(ficApi.CreateHandler());
        private readonly HttpMessageInvoker _licenceServer = new(licenceServer.CreateHandler());

        /// <summary>
        /// Only licence.test goes to the licence server; any other host goes to the API.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            (request.RequestUri!.Host == "licence.test" ? _licenceServer : _ficApi).SendAsync(request, cancellationToken);
    }

    public T Get<T>(IServiceScope scope) => scope.ServiceProvider.GetRequiredService<T>();

    /// <summary>
    /// Each call gets its own scope, disposed once the callback's task completes, so scoped
    /// services do not outlive one operation.
    /// </summary>
    public async Task<T> With<TService, T>(Func<TService, Task<T>> use)
    {
        using var scope = Host.Services.CreateScope();
        return await use(Get<TService>(scope));
    }

    /// <summary>
    /// The untyped overload reuses the typed one by returning a throwaway true.
    /// </summary>
    public Task With<TService>(Func<TService, Task> use) => With<TService, bool>(async service => { await use(service); return true; });

    /// <summary>The settings every test starts from: connected with the manual token to the company, the install defaults otherwise.</summary>
    public async Task<FattureInCloudSettings> ConnectAsync(Action<FattureInCloudSettings> change = null)
    {
        // Every field the tests vary is reset before change runs, so one test's settings never
        // carry into the next; change sees these defaults and may override them.
        using var scope = Host.Services.CreateScope();
        var settingService = Get<ISettingService>(scope);
        var settings = await settingService.LoadSettingAsync<FattureInCloudSettings>();
        settings.Enabled = true;
        settings.AuthMode = FicAuthMode.ManualToken;
        settings.CompanyId = CompanyId;
        settings.ExportTrigger = ExportTrigger.OrderPaid;
        settings.DocumentType = DocumentType.Invoice;
        settings.ItemSyncMode = ItemSyncMode.CustomLines;
        settings.TaxRegime = TaxRegime.Ordinary;
        settings.TaxMode = TaxMode.Auto;
        settings.MaxUploadAttempts = 5;
        settings.SendInvoiceEmail = false;
        settings.AddInvoiceToOrderNotes = false;
        settings.SendEInvoiceToSdi = false;
        settings.ExcludedPaymentMethods = string.Empty;
        settings.MarkOrdersPaid = true;
        settings.SerialNumber = string.Empty;
        change?.Invoke(settings);
        await settingService.SaveSettingAsync(settings);
        // Stores the manual token for store 0 each time, whatever an earlier test left there.
        await Get<IFicStateService>(scope).SaveTokenAsync(0, ManualToken, string.Empty, null);
        return settings;
    }

    public async Task<HttpResponseMessage> PostAsync(string url, params (string Name, string Value)[] form)
    {
        // Posts the pairs as URL-encoded form fields; with no pairs the body is empty.
        return await Admin.PostAsync(url, new FormUrlEncodedContent(form.Select(field => KeyValuePair.Create(field.Name, field.Value))));
    }

    /// <summary>Places a new order with the items of a seeded one (the host's checkout), returning its id.</summary>
    public async Task<int> PlaceOrderAsync(int seededOrderId = 1)
    {
        // The Reorder route answers with a redirect whose Location ends in the new order id, so a
        // Location ending in /42 gives 42.
        var response = await PostAsync($"/Admin/Order/Reorder/{seededOrderId}");
        return int.Parse(response.Headers.Location!.OriginalString.Split('/').Last());
    }

    /// <summary>
    /// Runs a method of the service from the point where CheckLicenseAsync lets a job through. The licence-server stand-in
    /// refuses every licence, so the check stops the exports and sends themselves: the tests begin behind it.
    /// </summary>
    public async Task<T> BehindLicenceCheckAsync<T>(int storeId, string method, Func<FattureInCloudSettings, FicConnection, object[]> args)
    {
        // The method is looked up by name among public and non-public instance methods. It is
        // invoked with arguments built from the store's settings and its connection, and those
        // arguments must match its parameters by position.
        using var scope = Host.Services.CreateScope();
        var service = Get<IFattureInCloudService>(scope);
        var settings = await Get<ISettingService>(scope).LoadSettingAsync<FattureInCloudSettings>(storeId);
        var task = (Task)typeof(FattureInCloudService).GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)!
            .Invoke(service, args(settings, await service.GetConnectionAsync(settings, storeId)))!;
        await task;
        // The result is read through the task's Result property because the method's return type
        // is only known at run time.
        return (T)task.GetType().GetProperty("Result")!.GetValue(task)!;
    }

    /// <summary>Exports an order as ExportOrderManuallyAsync does once the licence check lets it through.</summary>
    public async Task<FicUploadResult> ExportAsync(int orderId)
    {
        var order = await With<IOrderService, Order>(orders => orders.GetOrderByIdAsync(orderId));
        // GetOrCreateAsync makes sure a record exists. The record passed on is set to Pending in
        // memory, so failed or uploaded orders can be exported again, as the retry and
        // lost-response tests do.
        var record = await With<IFicOrderSyncService, FicOrderSync>(service => service.GetOrCreateAsync(order, FicSyncStatus.Pending, UploadSource.Manual));
        record.Status = FicSyncStatus.Pending;
        return await BehindLicenceCheckAsync<FicUploadResult>(order.StoreId, "UploadOrderAsync",
            (settings, connection) => [record, settings, UploadSource.Manual, order, null, connection]);
    }

    /// <summary>The scheduled export of every store, as ExportOrdersAsync runs it once the licence check lets it through.</summary>
    public async Task ExportStoresAsync()
    {
        foreach (var store in await With<IStoreService, IList<Store>>(stores => stores.GetAllStoresAsync()))
            await BehindLicenceCheckAsync<object>(store.Id, "ExportOrdersPerStoreAsync", (_, _) => [store, new FicRunResult(), false, new HashSet<int>()]);
    }

    public Task<FicOrderSync> RecordAsync(int orderId) => With<IFicOrderSyncService, FicOrderSync>(service => service.GetByOrderIdAsync(orderId));

    /// <summary>
    /// Paths are relative to the company, and the API's data envelope is unwrapped, so callers get
    /// the list or object itself.
    /// </summary>
    public async Task<JsonNode> ApiAsync(string path) => (await Api.GetFromJsonAsync<JsonNode>($"/c/{CompanyId}/{path}"))!["data"];

    public async Task<JsonNode> DocumentAsync(int orderId) => await ApiAsync($"issued_documents/{(await RecordAsync(orderId)).DocumentId}");

    public async Task RunTaskAsync()
    {
        // The plug-in's task is found by its type name and run through the admin RunNow action, as
        // an administrator would run it.
        var task = await With<IScheduleTaskService, ScheduleTask>(tasks => tasks.GetTaskByTypeAsync(FattureInCloudDefaults.TaskType));
        await PostAsync($"/Admin/ScheduleTask/RunNow/{task.Id}");
    }

    public void Dispose()
    {
        // Clients are disposed before the factories that own their servers.
        Admin.Dispose();
        Api.Dispose();
        Host.Dispose();
        FicApi.Dispose();
        LicenceServer.Dispose();
    }
}

/// <summary>The fields of the first form of a page, as a browser would post them.</summary>
public static class Form
{
    /// <summary>
    /// Scrapes fields with regular expressions in three passes: inputs, then selects, then
    /// textareas. Each pass appends to a list per name, so a repeated name keeps all its values in
    /// page order.
    /// </summary>
    public static async Task<Dictionary<string, List<string>>> ReadAsync(HttpClient client, string url)
    {
        var html = await client.GetStringAsync(url);
        var fields = new Dictionary<string, List<string>>();
        // field creates a name's list on first use.
        List<string> field(string name) => fields.TryGetValue(name, out var values) ? values : fields[name] = [];
        // attribute reads a double-quoted attribute and HTML-decodes it; an unquoted or
        // single-quoted attribute gives null.
        string attribute(string tag, string name) => System.Text.RegularExpressions.Regex.Match(tag, $@"\b{name}=""([^""]*)""") is { Success: true } m
            ? System.Net.WebUtility.HtmlDecode(m.Groups[1].Value) : null;

        foreach (System.Text.RegularExpressions.Match input in System.Text.RegularExpressions.Regex.Matches(html, @"<input[^>]*>"))
        {
            var (name, type) = (attribute(input.Value, "name"), attribute(input.Value, "type") ?? "text");
            // Submit buttons are skipped and unchecked boxes or radios are left out. A checked box
            // without a value posts "on", and a text input without a value posts an empty string.
            if (name != null && type != "submit" && (type is not ("checkbox" or "radio") || input.Value.Contains("checked")))
                field(name).Add(attribute(input.Value, "value") ?? (type is "checkbox" or "radio" ? "on" : string.Empty));
        }

        foreach (System.Text.RegularExpressions.Match select in System.Text.RegularExpressions.Regex.Matches(html, @"<select[^>]*name=""([^""]+)""[^>]*>(.*?)</select>", System.Text.RegularExpressions.RegexOptions.Singleline))
        {
            var options = System.Text.RegularExpressions.Regex.Matches(select.Groups[2].Value, @"<option[^>]*>").Select(option => option.Value).ToList();
            // Options marked selected are taken. If none are, a single select falls back to its
            // first option and a multiple select to nothing, so an unselected list of three sends
            // its first value.
            var chosen = options.Where(option => option.Contains("selected")).DefaultIfEmpty(select.Value.Contains("multiple") ? null : options.FirstOrDefault());
            field(select.Groups[1].Value).AddRange(chosen.Where(option => option != null).Select(option => attribute(option, "value")));
        }

        foreach (System.Text.RegularExpressions.Match area in System.Text.RegularExpressions.Regex.Matches(html, @"<textarea[^>]*name=""([^""]+)""[^>]*>(.*?)</textarea>", System.Text.RegularExpressions.RegexOptions.Singleline))
            field(area.Groups[1].Value).Add(System.Net.WebUtility.HtmlDecode(area.Groups[2].Value.TrimStart('\n')));

        return fields;
    }

    public static Task<HttpResponseMessage> PostAsync(HttpClient client, string url, Dictionary<string, List<string>> fields, params (string Name, string Value)[] changes)
    {
        // Each change replaces all values of its field with a single value, adding the field if it
        // is absent.
        foreach (var (name, value) in changes)
            fields[name] = [value];

        // A field with several values posts one pair per value.
        return client.PostAsync(url, new FormUrlEncodedContent(fields.SelectMany(field => field.Value.Select(value => KeyValuePair.Create(field.Key, value)))));
    }
}
