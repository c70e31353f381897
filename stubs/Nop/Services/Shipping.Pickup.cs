// Stand-in for nopCommerce's in-store pickup services (nopCommerce is not available here).
namespace Nop.Services.Shipping.Pickup
{
    /// <summary>Holds the namespace the plug-in imports; the plug-in calls nothing in it.</summary>
    internal static class NamespaceHolder { }
}
