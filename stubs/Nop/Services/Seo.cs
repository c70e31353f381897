// Stand-in for nopCommerce's SEO services (nopCommerce is not available here).
namespace Nop.Services.Seo
{
    /// <summary>Holds the namespace the plug-in imports; the plug-in calls nothing in it.</summary>
    internal static class NamespaceHolder { }
}
