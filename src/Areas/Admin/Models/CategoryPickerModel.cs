using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Marketplace.Cdon.Areas.Admin.Models;

/// <summary>
/// Represents a category picker model
/// </summary>
public record CategoryPickerModel : BaseNopModel
{
    #region Properties

    /// <summary>
    /// Gets or sets the account identifier
    /// </summary>
    public int AccountId { get; set; }

    /// <summary>
    /// Gets or sets the input name attribute
    /// </summary>
    public string InputName { get; set; }

    /// <summary>
    /// Gets or sets the result input element id
    /// </summary>
    public string InputId { get; set; }

    /// <summary>
    /// Gets or sets the value
    /// </summary>
    public string Value { get; set; }

    /// <summary>
    /// Gets or sets the category path
    /// </summary>
    public string Path { get; set; }

    /// <summary>
    /// Gets or sets the placeholder for search input
    /// </summary>
    public string Placeholder { get; set; }

    /// <summary>
    /// Gets or sets the search text
    /// </summary>
    public string SearchText { get; set; }

    #endregion
}
