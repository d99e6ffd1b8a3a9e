/*
 * Exercises the plug-in's admin side through HTTP requests against the hosted shop and through
 * services resolved from its container. Most tests start with shop.ConnectAsync, sometimes with a
 * settings change. They then drive pages with shop.Admin GETs and shop.PostAsync form posts, and
 * check results in the page text, in the "data" array that grid actions return as JSON, or in
 * services reached through shop.With. The install test depends on the order of its steps: an
 * uninstall, an install, then repeated installs with a changed descriptor version.
 */
using System.Text.Json.Nodes;
using MelveVo.Plugin.Misc.FattureInCloud;
using MelveVo.Plugin.Misc.FattureInCloud.Domain;
using MelveVo.Plugin.Misc.FattureInCloud.Services;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Domain.Cms;
using Nop.Core.Domain.Messages;
using Nop.Services.Configuration;
using Nop.Services.Messages;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Web.Framework.Infrastructure.Extensions;

namespace Tests;

/// <summary>
/// Placing the class in the Shop collection makes xUnit run its tests one at a time alongside the
/// other classes in that collection, so tests that change shared settings, the log or the tax
/// mappings don't overlap.
/// </summary>
[Collection(nameof(Shop))]
public class AdminTests(Shop shop)
{
    [Fact]
    public async Task AdminPages_ShowThePluginInTheMenuOnTheOrderPageAndInItsGrids()
    {
        await shop.ConnectAsync();
        // The returned id is the key for the order page URL, the sync record lookup and the grid
        // filter below.
        var orderId = await shop.PlaceOrderAsync();
        // Exporting first gives the order a sync record, and the order page is expected to show
        // that record's DocumentNumber.
        await shop.ExportAsync(orderId);

        var orderPage = await shop.Admin.GetStringAsync($"/Admin/Order/Edit/{orderId}");
        Assert.Contains("/Admin/FattureInCloudOrderSync/List", orderPage);
        Assert.DoesNotContain("Catalogo", orderPage);
        Assert.Contains((await shop.RecordAsync(orderId)).DocumentNumber, orderPage);
        // The order list is checked for the plug-in's QueueSelected action next to the link checks
        // on the order page.
        Assert.Contains("QueueSelected", await shop.Admin.GetStringAsync("/Admin/Order/List"));

        // With OrderId set and the three status filters at -1, the sync grid is expected to return
        // exactly one row, the exported order, as Single() below requires.
        var grid = await shop.PostAsync("/Admin/FattureInCloudOrderSync/SyncList", ("OrderId", orderId.ToString()), ("Length", "10"),
            ("StatusId", "-1"), ("PaymentStatusId", "-1"), ("EInvoiceStatusId", "-1"));
        var rows = JsonNode.Parse(await grid.Content.ReadAsStringAsync())!["data"]!.AsArray();
        Assert.Equal(orderId, (int)rows.Single()!["orderId"]);
        // Each of these pages only has to answer with a success status, and the page name is the
        // assertion message, so a failure names the page.
        foreach (var page in new[] { "FattureInCloudOrderSync/List", "FattureInCloudTaxMapping/List", "FattureInCloudTaxMapping/Create", "FattureInCloudLog/List" })
            Assert.True((await shop.Admin.GetAsync("/Admin/" + page)).IsSuccessStatusCode, page);
    }

    [Fact]
    public async Task Log_KeepsWhatItsModeAllowsAndCanBeSearchedAndCleared()
    {
        // With WarningsAndErrors the log drops the Success entry written below. The search returns
        // the two kept entries newest first: the error logged last ("refused") comes before the
        // warning ("postponed").
        var settings = await shop.ConnectAsync(settings => settings.LogMode = IntegrationLogMode.WarningsAndErrors);
        using (var scope = shop.Host.Services.CreateScope())
        {
            var log = shop.Get<IFicLogService>(scope);
            // Clearing first keeps entries from earlier tests out of the search results and the
            // counts that follow.
            await log.ClearAsync();
            await log.LogAsync(settings, 1, FicLogType.OrderUpload, FicLogLevel.Success, "uploaded fine");
            // Only this warning has details and an order id. The grid search for "retry" matches
            // its details text, and its row exposes orderId 7.
            await log.LogAsync(settings, 1, FicLogType.OrderUpload, FicLogLevel.Warning, "postponed", "details of the retry", 7);
            await log.LogAsync(settings, 1, FicLogType.Connection, FicLogLevel.Error, "refused");
            Assert.Equal(["refused", "postponed"], (await log.SearchAsync()).Select(entry => entry.Message));
        }

        var found = await shop.PostAsync("/Admin/FattureInCloudLog/LogList", ("SearchText", "retry"), ("Length", "10"));
        var rows = JsonNode.Parse(await found.Content.ReadAsStringAsync())!["data"]!.AsArray();
        Assert.Equal(7, (int)rows.Single()!["orderId"]);
        // Deleting the found warning leaves the error as the only entry, so TotalCount drops from
        // 2 to 1.
        await shop.PostAsync($"/Admin/FattureInCloudLog/Delete/{(int)rows.Single()!["id"]}");
        Assert.Equal(1, (await shop.With<IFicLogService, IPagedList<FicLog>>(log => log.SearchAsync())).TotalCount);

        var remaining = (await shop.With<IFicLogService, IPagedList<FicLog>>(log => log.SearchAsync())).Single();
        Assert.Contains("refused", await shop.Admin.GetStringAsync($"/Admin/FattureInCloudLog/View/{remaining.Id}"));
        // DeleteSelected takes the ids to delete from the selectedIds form field. Here it removes
        // the last entry, and the count reaches 0.
        await shop.PostAsync("/Admin/FattureInCloudLog/DeleteSelected", ("selectedIds", remaining.Id.ToString()));
        Assert.Equal(0, (await shop.With<IFicLogService, IPagedList<FicLog>>(log => log.SearchAsync())).TotalCount);

        // ClearAll on a log that is already empty still leaves a count of 0.
        await shop.PostAsync("/Admin/FattureInCloudLog/ClearAll");
        Assert.Equal(0, (await shop.With<IFicLogService, IPagedList<FicLog>>(log => log.SearchAsync())).TotalCount);
    }

    [Fact]
    public async Task TaxMappingPages_EditAndListTheMappings()
    {
        await shop.ConnectAsync();
        await shop.PostAsync("/Admin/FattureInCloudTaxMapping/Create", ("StoreId", "0"), ("CountryId", "3"), ("CustomerTypeId", "0"), ("VatTypeId", "0"), ("DocumentNote", "first"));
        // Single() assumes no other mapping exists. The Delete at the end of this test keeps that
        // true for the next run.
        var mapping = (await shop.With<IFicTaxMappingService, IPagedList<FicTaxMapping>>(service => service.GetAllAsync())).Single();

        // The edit posts the same Id with a changed CustomerTypeId and note. The single listed row
        // then shows country 3 as "France" with the note "second", so the edit replaced the row
        // instead of adding one.
        await shop.PostAsync("/Admin/FattureInCloudTaxMapping/Edit", ("Id", mapping.Id.ToString()), ("StoreId", "0"), ("CountryId", "3"),
            ("CustomerTypeId", "20"), ("VatTypeId", "0"), ("DocumentNote", "second"));
        var list = await shop.PostAsync("/Admin/FattureInCloudTaxMapping/List", ("Length", "10"));
        var row = JsonNode.Parse(await list.Content.ReadAsStringAsync())!["data"]!.AsArray().Single()!;
        Assert.Equal(("France", "second"), ((string)row["countryName"], (string)row["documentNote"]));

        // A mapping with VAT type 0 and an empty note is refused with the validation message
        // instead of being stored.
        var refused = await shop.PostAsync("/Admin/FattureInCloudTaxMapping/Create", ("CountryId", "3"), ("VatTypeId", "0"), ("DocumentNote", ""));
        Assert.Contains("Choose a VAT type or write a document note", await refused.Content.ReadAsStringAsync());
        // Removing the mapping leaves the mapping list empty for later runs of this test.
        await shop.PostAsync($"/Admin/FattureInCloudTaxMapping/Delete/{mapping.Id}");
    }

    [Fact]
    public async Task ManualRun_ReportsTheRunWhichTheLicenceCheckStops()
    {
        await shop.ConnectAsync();
        var orderId = await shop.PlaceOrderAsync();
        await shop.PostAsync($"/Admin/Order/MarkPaid/{orderId}");

        // The run answers with JSON success false. Its message reports 0 exported and says exports
        // stop until a serial number is accepted, and the paid order's record stays Pending, so
        // the licence check stops the run before any upload.
        var response = await shop.PostAsync("/Admin/FattureInCloudSettings/ManualRunTask");

        var result = JsonNode.Parse(await response.Content.ReadAsStringAsync())!;
        Assert.False((bool)result["success"]);
        Assert.Contains("0 exported", (string)result["message"]);
        Assert.Contains("exports stop until it accepts a serial number", (string)result["message"]);
        Assert.Equal(FicSyncStatus.Pending, (await shop.RecordAsync(orderId)).Status);
    }

    [Fact]
    public async Task InstallUninstallUpdate_AddRemoveAndRefreshWhatThePluginNeeds()
    {
        // This is the descriptor the registry holds. StartWithAsync below changes its Version, and
        // each later install reads that value.
        var plugin = PluginRegistry.Descriptors.Single(descriptor => descriptor.SystemName == PluginLog.SystemName);

        // InstalledAsync gathers one flag or value for each thing install adds: whether the FicLog
        // table can be counted (the count throws when the table is missing), the schedule task,
        // the invoice email template, the widget's active entry, the stored settings Version, and
        // the resource text. After uninstall the resource text reads back as the key itself.
        async Task<(bool Table, bool Task, bool Template, bool Widget, int Version, string Text)> InstalledAsync()
        {
            using var scope = shop.Host.Services.CreateScope();
            var settingService = shop.Get<ISettingService>(scope);
            return (Record.Exception(() => shop.Get<Nop.Data.IRepository<FicLog>>(scope).Table.Count()) == null,
                await shop.Get<IScheduleTaskService>(scope).GetTaskByTypeAsync(FattureInCloudDefaults.TaskType) != null,
                (await shop.Get<IMessageTemplateService>(scope).GetMessageTemplatesByNameAsync(FattureInCloudDefaults.InvoiceEmailTemplateName)).Any(),
                (await settingService.LoadSettingAsync<WidgetSettings>()).ActiveWidgetSystemNames.Contains(PluginLog.SystemName),
                (await settingService.LoadSettingAsync<FattureInCloudSettings>()).Version,
                await shop.Get<Nop.Services.Localization.ILocalizationService>(scope).GetResourceAsync("Plugins.ZENDATRA.FIC"));
        }

        await shop.Host.Services.UninstallPluginAsync(plugin);
        // After uninstall every flag is false and the stored settings Version reads 0.
        Assert.Equal((false, false, false, false, 0, "Plugins.ZENDATRA.FIC"), await InstalledAsync());

        await shop.Host.Services.InstallPluginAsync(plugin);
        // Install brings every part back, and the stored Version reads 101.
        Assert.Equal((true, true, true, true, 101, "Fatture in Cloud"), await InstalledAsync());

        //a newer plugin.json at the next start updates the plug-in once
        async Task StartWithAsync(string version)
        {
            // Lowering the stored Version to 100 and changing the resource text lets the next
            // install show whether it refreshed them.
            await shop.With<ISettingService>(async settingService =>
            {
                var settings = await settingService.LoadSettingAsync<FattureInCloudSettings>();
                settings.Version = 100;
                await settingService.SaveSettingAsync(settings);
            });
            await shop.With<Nop.Services.Localization.ILocalizationService>(localization =>
                localization.AddOrUpdateLocaleResourceAsync(new Dictionary<string, string> { ["Plugins.ZENDATRA.FIC"] = "changed" }));
            plugin.Version = version;
            await shop.Host.Services.InstallPluginAsync(plugin);
        }

        // The first install with descriptor version "1.02" refreshes the plug-in: Version is back
        // to 101 and the resource text is restored.
        await StartWithAsync("1.02");
        Assert.Equal((true, true, true, true, 101, "Fatture in Cloud"), await InstalledAsync());
        // A second install with the same "1.02" leaves Version at 100 and the text "changed", so
        // an update runs only once per version.
        await StartWithAsync("1.02");
        Assert.Equal((true, true, true, true, 100, "changed"), await InstalledAsync());
        await StartWithAsync("1.01");
    }
}
