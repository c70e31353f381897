// Stand-in for nopCommerce's discount services (nopCommerce is not available here).
namespace Nop.Services.Discounts
{
    /// <summary>Holds the namespace the plug-in imports; the plug-in calls nothing in it.</summary>
    internal static class NamespaceHolder { }
}
