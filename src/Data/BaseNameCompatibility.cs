using MelveVo.Plugin.Marketplace.Cdon.Domain;
using Nop.Data.Mapping;

namespace MelveVo.Plugin.Marketplace.Cdon.Data;

/// <summary>
/// Represents plugin name compatibility
/// </summary>
public class BaseNameCompatibility : INameCompatibility
{
    /// <summary>
    /// Gets name compatibility table names
    /// </summary>
    public Dictionary<Type, string> TableNames => new()
    {
        { typeof(CdonAccount), "Cdon_Account" },
        { typeof(CdonArticle), "Cdon_Article" },
        { typeof(CdonCategoryMap), "Cdon_CategoryMap" },
        { typeof(CdonOrder), "Cdon_Order" },
        { typeof(CdonLog), "Cdon_Log" },
    };

    /// <summary>
    /// Gets name compatibility column names
    /// </summary>
    public Dictionary<(Type, string), string> ColumnName => new();
}
