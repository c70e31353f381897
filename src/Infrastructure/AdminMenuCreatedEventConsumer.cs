/*
 * Adds the plugin's admin menu entries when the admin menu is built. It puts an Articles link
 * after Products in the Catalog menu, and a plugin node with six links under a Company node,
 * creating that node if it is absent. Nothing is added when there is no root menu or the current
 * user lacks the configuration permission. Titles come from localized resources under the plugin's
 * resource prefix.
 */
using Nop.Services.Events;
using Nop.Services.Localization;
using Nop.Services.Security;
using Nop.Web.Framework.Events;
using Nop.Web.Framework.Menu;

namespace MelveVo.Plugin.Marketplace.Cdon.Infrastructure;

/// <summary>
/// Handling the AdminMenuCreated event
/// </summary>
public class AdminMenuCreatedEventConsumer : IConsumer<AdminMenuCreatedEvent>
{
    private readonly ILocalizationService _localizationService;
    private readonly IPermissionService _permissionService;

    public AdminMenuCreatedEventConsumer(ILocalizationService localizationService,
        IPermissionService permissionService)
    {
        _localizationService = localizationService;
        _permissionService = permissionService;
    }

    /// <summary>
    /// Builds a leaf item whose title is the resource at ResourcePrefix plus resourceName and whose
    /// system name is the plugin system name, a dot, then systemName, so "CdonLogs" becomes
    /// SystemName + ".CdonLogs". These items set no PermissionNames, unlike the Catalog entry.
    /// </summary>
    async Task<AdminMenuItem> CreateMenuItem(string resourceName, string url, string systemName) =>
        new AdminMenuItem
        {
            Title = await _localizationService.GetResourceAsync(CdonDefaults.ResourcePrefix + resourceName),
            Url = url,
            Visible = true,
            SystemName = $"{CdonDefaults.SystemName}.{systemName}",
            IconClass = "fa-dot-circle-o"
        };

    /// <summary>
    /// Handle page rendering event
    /// </summary>
    /// <param name="eventMessage">Event</param>
    public async Task HandleEventAsync(AdminMenuCreatedEvent eventMessage)
    {
        if (eventMessage.RootMenuItem == null)
            return;

        //ensure that the current customer has access to the plugin to configure
        var hasAdminAccess = await _permissionService.AuthorizeAsync(CdonPermissionProvider.ManageConfiguration);
        // Returning here leaves the menu untouched for users without ManageConfiguration.
        if (!hasAdminAccess)
            return;


        var root = eventMessage.RootMenuItem;

        // Articles entry in the Catalog menu
        var catalogItem = root.GetItemBySystemName("Catalog");
        // If there is no Catalog menu, only this shortcut is skipped; the Company node entries are
        // still added.
        if (catalogItem != null)
        {
            catalogItem.InsertAfter("Products", new AdminMenuItem
            {
                Title = await _localizationService.GetResourceAsync(CdonDefaults.ResourcePrefix + "Left.Menu.Articles"),
                Url = "/Admin/CdonArticle/List",
                Visible = true,
                SystemName = CdonDefaults.SystemName + ".CdonArticles",
                IconClass = "fa-genderless",
                PermissionNames = new List<string> { CdonPermissionProvider.ManageConfiguration },
            });
        }

        // Company node holding the plugin menu
        var companyNode = root.ChildNodes.FirstOrDefault(x => x.SystemName == "Company");
        // When there is no top-level Company node, one is created with a fixed, unlocalized title,
        // so the plugin node always has a parent.
        if (companyNode == null)
        {
            companyNode = new AdminMenuItem
            {
                Visible = true,
                SystemName = "Company",
                Title = "Company",
                IconClass = "fa-cog"
            };
            root.ChildNodes.Add(companyNode);
        }

        var pluginMenuItem = new AdminMenuItem
        {
            Title = await _localizationService.GetResourceAsync(CdonDefaults.ResourcePrefix + "Admin.Menu"),
            Visible = true,
            SystemName = CdonDefaults.SystemName,
            IconClass = "fa-genderless"
        };
        companyNode.ChildNodes.Add(pluginMenuItem);
        // Sorting by Title after the add keeps the Company children alphabetical; the list is
        // replaced, so any order set earlier is lost.
        companyNode.ChildNodes = companyNode.ChildNodes.OrderBy(p => p.Title).ToList();

        pluginMenuItem.ChildNodes.Add(await CreateMenuItem("Left.Menu.Accounts", "/Admin/CdonAccount/List",
            "CdonAccounts"));
        pluginMenuItem.ChildNodes.Add(await CreateMenuItem("Left.Menu.Configurations", "/Admin/CdonConfiguration/Configure",
            "CdonConfiguration"));
        pluginMenuItem.ChildNodes.Add(await CreateMenuItem("Left.Menu.CategoryMappings", "/Admin/CdonCategoryMap/List",
            "CdonCategoryMap"));
        // This entry's system name ends in Products, not CdonArticles as in the Catalog shortcut,
        // although both point at the same list URL.
        pluginMenuItem.ChildNodes.Add(await CreateMenuItem("Left.Menu.Articles", "/Admin/CdonArticle/List",
            "Products"));
        pluginMenuItem.ChildNodes.Add(await CreateMenuItem("Left.Menu.Orders", "/Admin/CdonOrder/List",
            "CdonOrders"));
        pluginMenuItem.ChildNodes.Add(await CreateMenuItem("Left.Menu.Logs", "/Admin/CdonLog/List",
            "CdonLogs"));
    }
}
