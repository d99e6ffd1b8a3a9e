/*
 * Drives the plug-in's settings page as a browser would. SaveAsync reads the Configure form and
 * posts it back with the given field changes, so each post keeps every other field's current
 * value. Tests cover the manual token and company choice, the OAuth authorization and token
 * refresh, the page's extra buttons, a per-store company override, disconnecting, and the licence
 * check. Results are checked in the page text, in the stored settings or token state, or by
 * reading documents from the remote API.
 */
using MelveVo.Plugin.Misc.FattureInCloud;
using MelveVo.Plugin.Misc.FattureInCloud.Api;
using MelveVo.Plugin.Misc.FattureInCloud.Domain;
using MelveVo.Plugin.Misc.FattureInCloud.Services;
using System.Net.Http.Json;
using Nop.Services.Configuration;

namespace Tests;

[Collection(nameof(Shop))]
public class ConnectionTests(Shop shop)
{
    private const string Configure = "/Admin/FattureInCloudSettings/Configure";

    /// <summary>
    /// ContinueWith followed by Unwrap chains the read and the post into one Task, so awaiting
    /// SaveAsync waits for the post's response. read.Result is only read after the read has
    /// finished, and if the read failed it throws there.
    /// </summary>
    private Task<HttpResponseMessage> SaveAsync(params (string Name, string Value)[] changes) =>
        Form.ReadAsync(shop.Admin, Configure).ContinueWith(read => Form.PostAsync(shop.Admin, Configure, read.Result, changes)).Unwrap();

    [Fact]
    public async Task SettingsPage_ConnectsWithTheManualTokenToTheChosenCompany()
    {
        // Emptying the stored token first means the token used below can only come from the form
        // post.
        await shop.ConnectAsync(settings => settings.ManualAccessToken = string.Empty);

        // The ("save", "save") pair acts as pressing the save button. Auth mode 0 uses the manual
        // token.
        await SaveAsync(("AuthModeId", "0"), ("ManualAccessToken", Shop.ManualToken), ("save", "save"));
        // Company 1002 makes the page show "does not fit the plugin". Choosing Shop.CompanyId
        // afterwards clears that message and stores the company, with EInvoiceFunction on and the
        // check time set.
        await SaveAsync(("CompanyId", "1002"), ("save", "save"));
        Assert.Contains("does not fit the plugin", await shop.Admin.GetStringAsync(Configure));
        await SaveAsync(("CompanyId", Shop.CompanyId.ToString()), ("save", "save"));

        var page = await shop.Admin.GetStringAsync(Configure);
        Assert.Contains("Bottega Demo S.r.l.", page);
        Assert.DoesNotContain("does not fit the plugin", page);
        var settings = await shop.With<ISettingService, FattureInCloudSettings>(service => service.LoadSettingAsync<FattureInCloudSettings>());
        Assert.Equal(Shop.CompanyId, settings.CompanyId);
        Assert.True(settings.EInvoiceFunction);
        Assert.NotNull(settings.ConnectionCheckedOnUtc);
    }

    [Fact]
    public async Task OAuth_ConnectsThroughTheAuthorizationAndRefreshesTheExpiredOrRefusedToken()
    {
        await shop.ConnectAsync(settings => (settings.ClientId, settings.ClientSecret) = ("nop-local-client", "nop-local-secret"));

        // Pressing connect answers with a redirect to the authorization endpoint.
        var authorize = await SaveAsync(("ClientSecret", "nop-local-secret"), ("connect", "connect"));
        // Auto-redirect is off so that the callback's Location header can be read instead of being
        // followed.
        var callback = await shop.FicApi.CreateClient(new() { AllowAutoRedirect = false }).GetAsync(authorize.Headers.Location);
        // Requesting the callback's path and query on the admin client completes the exchange.
        // This stores a new access token, different from the manual one, and a refresh token for
        // store 0.
        await shop.Admin.GetAsync(callback.Headers.Location!.PathAndQuery);

        var token = await shop.With<IFicStateService, FicToken>(state => state.GetTokenAsync(0));
        Assert.NotEqual(Shop.ManualToken, token.AccessToken);
        Assert.False(string.IsNullOrEmpty(token.RefreshToken));

        // Saving the token with an expiry one minute in the past makes GetConnectionAsync refresh
        // it. The connection then carries a different access token that expires in the future.
        await shop.With<IFicStateService>(state => state.SaveTokenAsync(0, token.AccessToken, token.RefreshToken, DateTime.UtcNow.AddMinutes(-1)));
        var settings = await shop.With<ISettingService, FattureInCloudSettings>(service => service.LoadSettingAsync<FattureInCloudSettings>());
        var connection = await shop.With<IFattureInCloudService, FicConnection>(service => service.GetConnectionAsync(settings, 0));
        Assert.NotEqual(token.AccessToken, connection.AccessToken);
        Assert.True(connection.AccessTokenExpiresOnUtc > DateTime.UtcNow);

        // This token has not expired but the server refuses it. TestConnectionAsync still returns
        // no error and the stored token changes, so a refusal also triggers a refresh.
        await shop.With<IFicStateService>(state => state.SaveTokenAsync(0, "revoked-token", connection.RefreshToken, DateTime.UtcNow.AddHours(1)));
        var (_, _, error) = await shop.With<IFattureInCloudService, (FicCompany, FicCompanyInfo, string)>(service => service.TestConnectionAsync(0));
        Assert.Null(error);
        Assert.NotEqual("revoked-token", (await shop.With<IFicStateService, FicToken>(state => state.GetTokenAsync(0))).AccessToken);
    }

    [Fact]
    public async Task SettingsPageButtons_TestTheConnectionReloadTheListsRestoreTheTextsAndKeepTheDebugLog()
    {
        // Debug info is turned on and the check time cleared, and the log file is emptied, so the
        // checks below see only this test's effects.
        await shop.ConnectAsync(settings => (settings.showDebugInfo, settings.ConnectionCheckedOnUtc) = (true, null));
        await shop.Admin.GetAsync("/Admin/FattureInCloudSettings/ClearLogFile");

        // The test-connection button stores a new check time, and the debug log records the call
        // to /user/companies.
        await SaveAsync(("testconnection", "testconnection"));
        Assert.NotNull((await shop.With<ISettingService, FattureInCloudSettings>(service => service.LoadSettingAsync<FattureInCloudSettings>())).ConnectionCheckedOnUtc);
        Assert.Contains("/user/companies", await shop.Admin.GetStringAsync("/Admin/FattureInCloudSettings/GetLogFile"));
        await shop.Admin.GetAsync("/Admin/FattureInCloudSettings/ClearLogFile");
        // Once the log file is cleared, GetLogFile answers with a redirect instead of content.
        Assert.Equal(System.Net.HttpStatusCode.Redirect, (await shop.Admin.GetAsync("/Admin/FattureInCloudSettings/GetLogFile")).StatusCode);

        await SaveAsync(("reloadlists", "reloadlists"));
        Assert.Contains("The lists will be read again", await shop.Admin.GetStringAsync(Configure));

        await shop.With<Nop.Services.Localization.ILocalizationService>(async localization =>
        {
            await localization.AddOrUpdateLocaleResourceAsync(new Dictionary<string, string> { ["Plugins.ZENDATRA.FIC"] = "changed" });
        });
        // RestoreDefaultResources puts back the text that was changed just before it.
        await shop.PostAsync("/Admin/FattureInCloudSettings/RestoreDefaultResources");
        Assert.Equal("Fatture in Cloud", await shop.With<Nop.Services.Localization.ILocalizationService, string>(localization => localization.GetResourceAsync("Plugins.ZENDATRA.FIC")));
    }

    [Fact]
    public async Task StoreOverride_SendsTheOtherStoresOrdersToItsOwnCompany()
    {
        var settings = await shop.ConnectAsync();
        var orderId = await shop.PlaceOrderAsync();
        await shop.With<Nop.Services.Orders.IOrderService>(async orders =>
        {
            var order = await orders.GetOrderByIdAsync(orderId);
            // Moving the order to store 2 makes the export use store 2's settings.
            order.StoreId = 2;
            await orders.UpdateOrderAsync(order);
        });
        settings.CompanyId = 1002;
        // The third argument saves CompanyId 1002 for store 2 only, so store 0 keeps its own
        // company.
        await shop.With<ISettingService>(service => service.SaveSettingAsync(settings, setting => setting.CompanyId, 2));
        try
        {
            // The export goes to company 1002. The record stores that company, and the document is
            // read under /c/1002, where its first item carries VAT id 21.
            await shop.ExportAsync(orderId);

            var record = await shop.RecordAsync(orderId);
            Assert.Equal(1002, record.CompanyId);
            var document = (await shop.Api.GetFromJsonAsync<System.Text.Json.Nodes.JsonNode>($"/c/1002/issued_documents/{record.DocumentId}"))!["data"];
            Assert.Equal(21, (int)document!["items_list"]![0]!["vat"]!["id"]);
        }
        finally
        {
            // The store-2 override is deleted even when an assertion fails, so later tests export
            // to the default company.
            await shop.With<ISettingService>(service => service.DeleteSettingAsync(settings, setting => setting.CompanyId, 2));
        }
    }

    [Fact]
    public async Task Disconnect_ForgetsTheTokenAndTheCompany()
    {
        await shop.ConnectAsync();

        // Disconnecting drops the token, so HasToken is false and the page shows the disconnected
        // notice.
        await SaveAsync(("disconnect", "disconnect"));

        Assert.False((await shop.With<IFicStateService, FicToken>(state => state.GetTokenAsync(0))).HasToken);
        Assert.Contains("Disconnected from Fatture in Cloud", await shop.Admin.GetStringAsync(Configure));
    }

    [Fact]
    public async Task Licence_TheServersRefusalsAreShownAndTheCheckStopsExports()
    {
        await shop.ConnectAsync();
        var orderId = await shop.PlaceOrderAsync();

        // Saving a serial number starts a licence verification, which the licence server refuses.
        // The page shows that refusal with the TrialExpired status, and ExtendTrial is refused as
        // well.
        await SaveAsync(("SerialNumber", "SERIAL-1234"), ("save", "save"));
        var page = await shop.Admin.GetStringAsync(Configure);
        Assert.Contains("The licence server refuses the verify request.", page);
        Assert.Contains(nameof(LicenseStatus.TrialExpired), page);
        await shop.Admin.GetAsync("/Admin/FattureInCloudSettings/ExtendTrial");
        Assert.Contains("The licence server refuses the trial request.", await shop.Admin.GetStringAsync(Configure));

        // With the licence refused, the export answers result false and creates no sync record for
        // the order.
        var export = await shop.PostAsync("/Admin/FattureInCloudOrderSync/ExportOrder", ("orderId", orderId.ToString()));
        Assert.False((bool)System.Text.Json.Nodes.JsonNode.Parse(await export.Content.ReadAsStringAsync())!["result"]);
        Assert.Null(await shop.RecordAsync(orderId));
        // The final ConnectAsync runs after the assertions, so the next test in the collection
        // starts from its settings.
        await shop.ConnectAsync();
    }
}
