namespace MelveVo.Plugin.Marketplace.Cdon;

/// <summary>
/// Represents a category of the CDON category tree
/// </summary>
public class CdonCategoryNode
{
    public string Id { get; set; }

    /// <summary>Category names from the root down, joined by " &gt; "</summary>
    public string Breadcrumb { get; set; }

    public string SearchFriendlyName { get; set; }

    /// <summary>Display text of the category</summary>
    public string Text => $"{Breadcrumb} ({Id})";
}
