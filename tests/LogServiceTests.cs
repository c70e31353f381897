/*
 * Tests the plug-in's log writing, the log-retention cleanup and the schema migration against the
 * class's shared SQLite test database. Each log test makes its own account and reads back only
 * rows carrying that account's id, so rows from other tests in the same fixture do not disturb the
 * counts. Settings are saved through the setting service before each logging or cleanup call,
 * because the behaviour being checked depends on those saved values. The migration test compares
 * the tables that exist in sqlite_master with the names the mapping layer resolves for each entity
 * type.
 */
using LinqToDB.Data;
using MelveVo.Plugin.Marketplace.Cdon.Data;
using MelveVo.Plugin.Marketplace.Cdon.Domain;
using MelveVo.Plugin.Marketplace.Cdon.Services;
using Nop.Data;
using Nop.Data.Mapping;
using Nop.Services.Configuration;
using Xunit;

namespace MelveVo.Plugin.Marketplace.Cdon.Tests;

public class LogServiceTests(TestHost host) : IClassFixture<TestHost>
{
    /// <summary>
    /// All five levels in ascending order; the equality assertions rely on this order, since rows
    /// come back sorted by Id, which is the order they were written.
    /// </summary>
    private static readonly CdonLogLevel[] Levels = [CdonLogLevel.Low, CdonLogLevel.Information, CdonLogLevel.Success, CdonLogLevel.Warning, CdonLogLevel.Error];

    private CdonLogService Service => host.Get<CdonLogService>();

    /// <summary>
    /// Loads the stored settings, overwrites only the two logging fields and saves the whole
    /// object, so other values stay as they were.
    /// </summary>
    private async Task SaveSettingsAsync(int logModeId, int logRetentionDays)
    {
        var settingService = host.Get<ISettingService>();
        var settings = await settingService.LoadSettingAsync<CdonMarketplaceSettings>();
        settings.LogModeId = logModeId;
        settings.LogRetentionDays = logRetentionDays;
        await settingService.SaveSettingAsync(settings);
    }

    /// <summary>
    /// Each call inserts a new account with StoreId 3, which a log row is later expected to carry,
    /// and returns it with its new id.
    /// </summary>
    private async Task<CdonAccount> AccountAsync() =>
        (await host.InsertAsync(new CdonAccount { Name = "A", StoreId = 3, CreatedOnUtc = DateTime.UtcNow, UpdatedOnUtc = DateTime.UtcNow }))[0];

    /// <summary>
    /// Sorting by Id gives write order, which the sequence assertions compare against.
    /// </summary>
    private List<CdonLog> Logs(int accountId) =>
        host.Get<IRepository<CdonLog>>().Table.Where(log => log.AccountId == accountId).OrderBy(log => log.Id).ToList();

    [Fact]
    public async Task LogMode_WritesOnlyLevelsFromTheConfiguredOne()
    {
        var filtered = await AccountAsync();
        // With mode Warning, only Warning and Error of the five levels get a row.
        await SaveSettingsAsync((int)CdonLogLevel.Warning, 30);
        foreach (var level in Levels)
            await Service.LogAsync(filtered, CdonLogType.Article, level, level.ToString());
        Assert.Equal([CdonLogLevel.Warning, CdonLogLevel.Error], Logs(filtered.Id).Select(log => log.LogLevel));

        var all = await AccountAsync();
        // Mode 0 writes a row for every level.
        await SaveSettingsAsync(0, 30);
        foreach (var level in Levels)
            await Service.LogAsync(all, CdonLogType.Article, level, level.ToString());
        Assert.Equal(Levels, Logs(all.Id).Select(log => log.LogLevel));
    }

    [Fact]
    public async Task LogAsync_KeepsReferences_AndSearchAndCountFindThem()
    {
        var account = await AccountAsync();
        await SaveSettingsAsync(0, 30);
        await Service.LogAsync(account, CdonLogType.Shipment, CdonLogLevel.Error, "shipment failed", "details", orderId: 4242, cdonOrderId: "CO-1");
        await Service.LogAsync(account, CdonLogType.Article, CdonLogLevel.Information, "article sent", productId: 7, sku: "SKU-7");
        // A null account must not throw; that row has no account id, so Logs(account.Id) still
        // returns only the two rows above.
        await Service.LogAsync(null, CdonLogType.PiiAnonymization, CdonLogLevel.Information, "no account");

        var logs = Logs(account.Id);
        // StoreId 3 comes from the account, and ProductId stays 0 because the call passes none.
        Assert.Equal((3, 4242, 0, "CO-1", "details"), (logs[0].StoreId, logs[0].OrderId, logs[0].ProductId, logs[0].Sku, logs[0].Details));
        Assert.Equal((7, "SKU-7"), (logs[1].ProductId, logs[1].Sku));
        Assert.Equal(1, await Service.CountByOrderAsync(4242));
        // Text search for "CO-1" matches the marketplace order id of the first row only.
        Assert.Single(await Service.SearchLogsAsync(accountId: account.Id, searchText: "CO-1"));
        Assert.Single(await Service.SearchLogsAsync(accountId: account.Id, logLevelId: (int)CdonLogLevel.Error));
        Assert.Single(await Service.SearchLogsAsync(accountId: account.Id, productId: 7));
    }

    [Fact]
    public async Task Retention_DeletesLogsOlderThanTheConfiguredDays()
    {
        var account = await AccountAsync();
        var now = DateTime.UtcNow;
        // At 31 and 29 days old, the two rows fall on either side of the 30-day retention set
        // below.
        var old = new CdonLog { AccountId = account.Id, Message = "old", CreatedOnUtc = now.AddDays(-31) };
        var recent = new CdonLog { AccountId = account.Id, Message = "recent", CreatedOnUtc = now.AddDays(-29) };
        await host.InsertAsync(old, recent);
        var manager = host.Get<CdonManager>();

        // A retention of 0 days deletes nothing, so both rows remain.
        await SaveSettingsAsync(0, 0);
        await manager.DeleteOldLogRecordsAsync();
        Assert.Equal(2, Logs(account.Id).Count);

        await SaveSettingsAsync(0, 30);
        await manager.DeleteOldLogRecordsAsync();
        // With 30 days the cutoff is now minus 30 days, so only the 31-day-old row is removed.
        Assert.Equal([recent.Id], Logs(account.Id).Select(log => log.Id));
    }
}

public class SchemaMigrationTests(TestHost host) : IClassFixture<TestHost>
{
    [Fact]
    public void Migration_CreatesTheFiveTablesTheRepositoriesRead()
    {
        var tables = host.Get<DataConnection>().Query<string>("select name from sqlite_master where type = 'table'").ToList();
        var expected = new Dictionary<Type, string>
        {
            [typeof(CdonAccount)] = SchemaMigration.AccountTableName,
            [typeof(CdonArticle)] = SchemaMigration.ArticleTableName,
            [typeof(CdonCategoryMap)] = SchemaMigration.CategoryMapTableName,
            [typeof(CdonOrder)] = SchemaMigration.OrderTableName,
            [typeof(CdonLog)] = SchemaMigration.LogTableName
        };

        foreach (var (type, table) in expected)
        {
            Assert.Contains(table, tables);
            // The mapped name must match as well, so the repositories read the same tables the
            // migration created.
            Assert.Equal(table, NameCompatibilityManager.GetTableName(type));
        }
    }
}
