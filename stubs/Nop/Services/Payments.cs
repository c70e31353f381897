// Stand-in for nopCommerce's payment services (nopCommerce is not available here).
namespace Nop.Services.Payments
{
    /// <summary>Holds the namespace the plug-in imports; the plug-in calls nothing in it.</summary>
    internal static class NamespaceHolder { }
}
