// Stand-in for nopCommerce's public-site catalog models and web framework extensions (nopCommerce is not available here).
namespace Nop.Web.Models.Catalog
{
    /// <summary>Holds the namespace the plug-in imports; the plug-in reads no public-site catalog model.</summary>
    internal static class NamespaceHolder;
}

namespace Nop.Web.Framework.Extensions
{
    /// <summary>Holds the namespace the plug-in imports; the plug-in calls no web framework extension.</summary>
    internal static class NamespaceHolder;
}
