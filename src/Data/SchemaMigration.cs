/*
 * Creates the plugin's five tables and their indexes on installation, and drops the tables when
 * rolled back. Up creates each table from its entity mapping, but only if that table is not
 * already there. It then adds the indexes through AddIndex, which skips any index whose name
 * already exists, so running Up again over a partly built schema does not fail. Indexes are added
 * after all tables because they need the tables to exist. Down deletes the tables in a fixed order
 * and skips any that are absent.
 */
using FluentMigrator;
using MelveVo.Plugin.Marketplace.Cdon.Domain;
using Nop.Data.Extensions;
using Nop.Data.Migrations;

namespace MelveVo.Plugin.Marketplace.Cdon.Data;

/// <summary>
/// Base schema migration — naming convention <c>ZENDATRA_CdonMarketplace_*</c>.
/// </summary>
[NopMigration("2026/10/12 16:00:00:0000000", "MelveVo.CdonMarketplace base schema", MigrationProcessType.Installation)]
public class SchemaMigration : Migration
{
    public const string AccountTableName = "ZENDATRA_CdonMarketplace_Account";
    public const string ArticleTableName = "ZENDATRA_CdonMarketplace_Article";
    public const string CategoryMapTableName = "ZENDATRA_CdonMarketplace_CategoryMap";
    public const string OrderTableName = "ZENDATRA_CdonMarketplace_Order";
    public const string LogTableName = "ZENDATRA_CdonMarketplace_Log";

    private const string ArticleAccountSkuIndex = "IX_ZENDATRA_CdonMarketplace_Article_AccountId_Sku";
    private const string ArticleAccountStatusIndex = "IX_ZENDATRA_CdonMarketplace_Article_AccountId_StatusId";
    private const string ArticleProductIndex = "IX_ZENDATRA_CdonMarketplace_Article_ProductId";
    private const string ArticleArticleIndex = "IX_ZENDATRA_CdonMarketplace_Article_ArticleId";
    private const string CategoryMapAccountCategoryIndex = "IX_ZENDATRA_CdonMarketplace_CategoryMap_AccountId_CategoryId";
    private const string OrderCdonIdIndex = "IX_ZENDATRA_CdonMarketplace_Order_CdonOrderId";
    private const string OrderCustomerOrderIndex = "IX_ZENDATRA_CdonMarketplace_Order_CustomerOrderId";
    private const string OrderOrderIdIndex = "IX_ZENDATRA_CdonMarketplace_Order_OrderId";
    private const string OrderAccountStatusIndex = "IX_ZENDATRA_CdonMarketplace_Order_AccountId_ShipmentStatusId";
    private const string LogCreatedOnUtcIndex = "IX_ZENDATRA_CdonMarketplace_Log_CreatedOnUtc";
    private const string LogOrderIdIndex = "IX_ZENDATRA_CdonMarketplace_Log_OrderId";
    private const string LogProductIdIndex = "IX_ZENDATRA_CdonMarketplace_Log_ProductId";

    /// <summary>
    /// Builds one nonclustered index over the given columns in the given order, each sorted
    /// ascending. If unique is true, the index also rejects duplicate key combinations. The
    /// existence check looks only at the name, so an existing index with this name but other
    /// columns is left unchanged.
    /// </summary>
    private void AddIndex(string table, string indexName, bool unique, params string[] columns)
    {
        if (Schema.Table(table).Index(indexName).Exists())
        {
            return;
        }

        var index = Create.Index(indexName).OnTable(table);
        foreach (var column in columns)
        {
            index.OnColumn(column).Ascending();
        }

        if (unique)
        {
            // The second WithOptions call is needed to get back to the options builder so
            // NonClustered can be chained after Unique.
            index.WithOptions().Unique().WithOptions().NonClustered();
        }
        else
        {
            index.WithOptions().NonClustered();
        }
    }

    public override void Up()
    {
        // A table counts as present only if it has an Id column. A table by this name without that
        // column is treated as missing, and creation is attempted.
        if (!Schema.Table(AccountTableName).Column("Id").Exists())
            Create.TableFor<CdonAccount>();

        if (!Schema.Table(ArticleTableName).Column("Id").Exists())
            Create.TableFor<CdonArticle>();

        if (!Schema.Table(CategoryMapTableName).Column("Id").Exists())
            Create.TableFor<CdonCategoryMap>();

        if (!Schema.Table(OrderTableName).Column("Id").Exists())
            Create.TableFor<CdonOrder>();

        if (!Schema.Table(LogTableName).Column("Id").Exists())
            Create.TableFor<CdonLog>();

        // With AccountId first, a SKU may repeat across accounts but only once per account. The
        // same key order also serves lookups by account alone.
        AddIndex(ArticleTableName, ArticleAccountSkuIndex, true, "AccountId", "Sku");
        AddIndex(ArticleTableName, ArticleAccountStatusIndex, false, "AccountId", "StatusId");
        AddIndex(ArticleTableName, ArticleProductIndex, false, "ProductId");
        AddIndex(ArticleTableName, ArticleArticleIndex, false, "ArticleId");

        AddIndex(CategoryMapTableName, CategoryMapAccountCategoryIndex, true, "AccountId", "CategoryId");

        // Unlike the article and category keys, the marketplace order id is unique across all
        // accounts, not per account.
        AddIndex(OrderTableName, OrderCdonIdIndex, true, "CdonOrderId");
        AddIndex(OrderTableName, OrderCustomerOrderIndex, false, "CustomerOrderId");
        AddIndex(OrderTableName, OrderOrderIdIndex, false, "OrderId");
        AddIndex(OrderTableName, OrderAccountStatusIndex, false, "AccountId", "ShipmentStatusId");

        // Built inline instead of through AddIndex, because AddIndex always sorts ascending and
        // this index needs to sort CreatedOnUtc newest first.
        if (!Schema.Table(LogTableName).Index(LogCreatedOnUtcIndex).Exists())
        {
            Create.Index(LogCreatedOnUtcIndex)
                .OnTable(LogTableName)
                .OnColumn("CreatedOnUtc").Descending()
                .WithOptions().NonClustered();
        }
        AddIndex(LogTableName, LogOrderIdIndex, false, "OrderId");
        AddIndex(LogTableName, LogProductIdIndex, false, "ProductId");
    }

    public override void Down()
    {
        // Account is dropped last, after the four tables that carry an AccountId column.
        foreach (var table in new[]
        {
            ArticleTableName, CategoryMapTableName, OrderTableName, LogTableName, AccountTableName
        })
        {
            if (Schema.Table(table).Column("Id").Exists())
            {
                Delete.Table(table);
            }
        }
    }
}
