namespace MelveVo.Plugin.Marketplace.Cdon;

/// <summary>
/// Names of the plugin's permissions
/// </summary>
public static class CdonPermissionProvider
{
    public const string ManageConfiguration = "Cdon.ManageConfiguration";

    public const string ManageCdon = "Cdon.ManageCdon";

    public const string ManageOrders = "Cdon.ManageOrders";
}
