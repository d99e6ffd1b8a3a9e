/*
 * Adds a plugin menu branch to the admin sidebar each time the admin menu is built. The handler
 * returns early when there is no root menu or the current user may not manage plugins. Otherwise
 * it looks for the catalog section among the root's direct children and creates one if none
 * matches. It then adds a plugin node under that section and re-sorts the section's children by
 * title. Finally it gives the plugin node four linked child pages whose titles come from
 * localization resources.
 */
using Nop.Services.Events;
using Nop.Services.Localization;
using Nop.Services.Security;
using Nop.Web.Framework.Events;
using Nop.Web.Framework.Menu;

namespace MelveVo.Plugin.Misc.FattureInCloud.Infrastructure;

/// <summary>
/// Event consumer for admin menu creation
/// </summary>
public class AdminMenuCreatedEventConsumer : IConsumer<AdminMenuCreatedEvent>
{
    private readonly ILocalizationService _localizationService;
    private readonly IPermissionService _permissionService;

    public AdminMenuCreatedEventConsumer(ILocalizationService localizationService, IPermissionService permissionService)
    {
        _localizationService = localizationService;
        _permissionService = permissionService;
    }

    public async Task HandleEventAsync(AdminMenuCreatedEvent eventMessage)
    {
        var rootMenu = eventMessage.RootMenuItem;
        if (rootMenu == null)
            return;

        //check permission
        if (!await _permissionService.AuthorizeAsync(AccessPermissionProvider.ManagePlugins))
            return;

        // The search below covers only the root's direct children, not deeper levels.
        var catalog = rootMenu;

        //find or create Catalog section
        var companyNode = catalog.ChildNodes.FirstOrDefault(x => x.SystemName == "Nop.Catalog");

        // When no child has the SystemName searched for, a visible fallback section is built and
        // attached, so the plugin node always gets a parent.
        if (companyNode == null)
        {
            companyNode = new AdminMenuItem
            {
                Visible = true,
                SystemName = "Catalogo",
                Title = "Catalogo",
                IconClass = "far fa-circle"
            };
            catalog.ChildNodes.Add(companyNode);
        }

        // The group node has no Url; it only serves as the parent of the four entries added below.
        var pluginMenuItem = new AdminMenuItem {
            Title = await _localizationService.GetResourceAsync("Plugins.ZENDATRA.FIC"),
            Visible = true,
            SystemName = "FattureInCloud",
            IconClass = "fa-genderless"
        };

        companyNode.ChildNodes.Add(pluginMenuItem);

        // OrderBy is stable, so siblings with equal titles keep their relative order. Assigning
        // the result swaps in a new sorted list on the same section node.
        companyNode.ChildNodes = companyNode.ChildNodes
            .OrderBy(p => p.Title) 
            .ToList();

        // These entries go under the plugin node after the sort, which reorders only the section's
        // children, so they stay in the order they are added here.
        pluginMenuItem.ChildNodes.Add(new AdminMenuItem
        {
            Title = await _localizationService.GetResourceAsync("Plugins.ZENDATRA.FIC.Dashboard"),
            Url = "Admin/FattureInCloudSettings/Configure",
            Visible = true,
            SystemName = "FattureInCloud.Dashboard",
            IconClass = "fa-genderless"
        });

        pluginMenuItem.ChildNodes.Add(new AdminMenuItem
        {
            Title = await _localizationService.GetResourceAsync("Admin.NopStation.Clean.Log.Menu.Title"),
            Url = "Admin/FattureInCloudLog/List",
            Visible = true,
            SystemName = "FattureInCloud.Log",
            IconClass = "fa-genderless"
        });

        pluginMenuItem.ChildNodes.Add(new AdminMenuItem
        {
            Title = await _localizationService.GetResourceAsync("Plugins.ZENDATRA.FIC.TaxMappings"),
            Url = "Admin/FattureInCloudTaxMapping/List",
            Visible = true,
            SystemName = "FattureInCloud.TaxMappings",
            IconClass = "fa-genderless"
        });

        pluginMenuItem.ChildNodes.Add(new AdminMenuItem
        {
            Title = await _localizationService.GetResourceAsync("Plugins.ZENDATRA.FIC.TaxVat"),
            Url = "Admin/FattureInCloudOrderSync/List",
            Visible = true,
            SystemName = "FattureInCloud.PaymentTaxVat",
            IconClass = "fa-genderless"
        });
    }
}
