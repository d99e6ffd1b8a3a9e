// Stand-in host for nopCommerce (not the real application): starts the stand-in, reads the shop's data from a JSON file,
// installs the plug-in, serves its admin pages beside a minimal order list and order page, raises the order events and
// runs the schedule tasks.
using MelveVo.Plugin.Misc.FattureInCloud;
using Microsoft.Extensions.FileProviders;
using Nop.Core.Infrastructure;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Web.Framework.Infrastructure.Extensions;
using NopHost;

var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrEmpty(builder.Configuration["urls"]) && string.IsNullOrEmpty(Environment.GetEnvironmentVariable("ASPNETCORE_URLS")))
    builder.WebHost.UseUrls("http://localhost:5080");

//the engine context resolves services outside the request scope, as nopCommerce does
builder.Host.UseDefaultServiceProvider(options => options.ValidateScopes = false);

var dataFolder = builder.Configuration["Nop:DataFolder"] ?? Path.Combine(builder.Environment.ContentRootPath, "App_Data");
//the stand-in's files (database, downloaded documents, App_Data of the plug-ins) all stay in the data folder
Directory.CreateDirectory(Path.Combine(dataFolder, "App_Data"));
var shop = ShopData.Read(builder.Configuration["Nop:ShopData"] ?? Path.Combine(AppContext.BaseDirectory, "shop.json"));

//the plug-in's views are compiled at run time from its folder, Plugins/Misc.FattureInCloud
var pluginFolder = Path.Combine(AppContext.BaseDirectory, "Plugins", "Misc.FattureInCloud");
builder.Services.AddControllersWithViews().AddApplicationPart(typeof(FattureInCloudPlugin).Assembly)
    .AddRazorRuntimeCompilation(options => options.FileProviders.Add(new PhysicalFileProvider(AppContext.BaseDirectory)));
builder.Services.AddNopStandIn(builder.Configuration, $"Data Source={Path.Combine(dataFolder, "nop.db")}");
builder.Services.AddScoped<INopFileProvider>(_ => new NopFileProvider(dataFolder));
foreach (var paymentMethod in shop.PaymentMethods)
    builder.Services.AddSingleton<IPaymentMethod>(paymentMethod);
builder.Services.AddHostedService<TaskRunner>();

var app = builder.Build();
await app.Services.StartNopStandInAsync();
var seeded = await shop.SeedAsync(app.Services);
var plugin = PluginDescriptor.FromJson(Path.Combine(pluginFolder, "plugin.json"), typeof(FattureInCloudPlugin).Assembly);
//"--Nop:UninstallPlugin=true" uninstalls the plug-in and stops
if (app.Configuration.GetValue<bool>("Nop:UninstallPlugin"))
{
    await app.Services.UninstallPluginAsync(plugin);
    return;
}

await app.Services.InstallPluginAsync(plugin);

app.UseRouting();
app.UseNopStandIn();
if (seeded)
    await ShopData.RaiseOrdersPlacedAsync(app.Services);
app.MapControllerRoute("admin", "{area:exists}/{controller=Order}/{action=List}/{id?}");
app.MapGet("/", () => Results.Redirect("/Admin/Order/List"));
app.Run();

public partial class Program { }
