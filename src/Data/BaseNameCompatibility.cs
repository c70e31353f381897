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
        { typeof(CdonAccount), SchemaMigration.AccountTableName },
        { typeof(CdonArticle), SchemaMigration.ArticleTableName },
        { typeof(CdonCategoryMap), SchemaMigration.CategoryMapTableName },
        { typeof(CdonOrder), SchemaMigration.OrderTableName },
        { typeof(CdonLog), SchemaMigration.LogTableName },
    };

    /// <summary>
    /// Gets name compatibility column names
    /// </summary>
    public Dictionary<(Type, string), string> ColumnName => new();
}
