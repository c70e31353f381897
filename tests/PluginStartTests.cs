/*
 * Drives the plug-in through the host's own services: install and uninstall, the admin menu, the
 * scheduled jobs, the order events it consumes and the personal-data cleanup. Most tests share the
 * class's host and call InstallAsync first. The uninstall test builds its own host, so dropping
 * tables there leaves the shared database intact. Jobs run through the host's schedule task
 * runner; the host log rows written during a run are found by taking ids above the highest one
 * that existed before it. ImportedOrderAsync inserts an account, a host order and an order record
 * linked to both, in that order, because the record needs both ids.
 */
using LinqToDB.Data;
using MelveVo.Plugin.Marketplace.Cdon.Data;
using MelveVo.Plugin.Marketplace.Cdon.Domain;
using MelveVo.Plugin.Marketplace.Cdon.Services;
using MelveVo.Plugin.Marketplace.Cdon.Services.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Logging;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Core.Domain.Shipping;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.ScheduleTasks;
using Nop.Web.Framework.Menu;
using Xunit;

namespace MelveVo.Plugin.Marketplace.Cdon.Tests;

/// <summary>
/// The plug-in's start: install, uninstall, the schedule tasks (which run into the refused licence, as in the example host), the event consumers and the PII clean-up
/// </summary>
public class PluginStartTests(TestHost host) : IClassFixture<TestHost>
{
    /// <summary>
    /// One fixed time, so back-dated rows fall predictably on either side of a retention cutoff.
    /// </summary>
    private static readonly DateTime Now = DateTime.UtcNow;

    private static string MenuKey => CdonDefaults.ResourcePrefix + "Left.Menu.Accounts";

    /// <summary>
    /// Installs, finds the task name registered for the job type in ScheduleTasks, then loads the
    /// stored task by the type string GetTaskType builds from that name.
    /// </summary>
    private async Task<ScheduleTask> InstalledTaskAsync(Type type)
    {
        await host.Get<CdonPlugin>().InstallAsync();
        var (name, _, _) = CdonPlugin.ScheduleTasks.Single(task => task.Type == type);

        return await host.Get<IScheduleTaskService>().GetTaskByTypeAsync(CdonPlugin.GetTaskType(name));
    }

    /// <summary>Runs the stored task as the host does and returns the host log rows it wrote</summary>
    private async Task<List<Log>> RunAsync(ScheduleTask task)
    {
        // This is the highest existing log id, or 0 on an empty table; rows above it were written
        // by this run.
        var lastLogId = host.Get<IRepository<Log>>().Table.OrderByDescending(log => log.Id).Select(log => log.Id).FirstOrDefault();
        await host.Get<IScheduleTaskRunner>().ExecuteAsync(task);

        return host.Get<IRepository<Log>>().Table.Where(log => log.Id > lastLogId).ToList();
    }

    /// <summary>
    /// setAccount runs before the insert to switch on account flags; importedDaysAgo back-dates the
    /// record's CreatedOnUtc, which the personal-data cleanup compares with its retention.
    /// </summary>
    private async Task<(Order Order, CdonOrder Record)> ImportedOrderAsync(Action<CdonAccount> setAccount, int billingAddressId = 0, int importedDaysAgo = 0)
    {
        var account = new CdonAccount { Name = "A", Active = true, MerchantId = "m", ApiToken = "t", SellInSweden = true, CreatedOnUtc = Now, UpdatedOnUtc = Now };
        setAccount(account);
        await host.InsertAsync(account);
        var order = (await host.InsertAsync(new Order
        {
            OrderGuid = Guid.NewGuid(), CustomOrderNumber = "1", OrderStatus = OrderStatus.Processing, ShippingStatus = ShippingStatus.NotYetShipped, BillingAddressId = billingAddressId, CreatedOnUtc = Now
        }))[0];
        var record = (await host.InsertAsync(new CdonOrder
        {
            AccountId = account.Id, CdonOrderId = Guid.NewGuid().ToString(), OrderId = order.Id, CdonState = CdonDefaults.OrderStateCreated,
            ImportStatus = CdonOrderImportStatus.Imported, ShipmentStatus = CdonShipmentStatus.WaitingForShipment, CreatedOnUtc = Now.AddDays(-importedDaysAgo), UpdatedOnUtc = Now
        }))[0];

        return (order, record);
    }

    [Fact]
    public async Task Install_SavesSettings_AddsResources_AndTheFourTasks()
    {
        await host.Get<CdonPlugin>().InstallAsync();

        // A MaxAttempts above 0 shows install saved settings; once settings are removed the value
        // reads 0, as the uninstall test checks.
        Assert.True((await host.Get<ISettingService>().LoadSettingAsync<CdonMarketplaceSettings>()).MaxAttempts > 0);
        Assert.Equal("Accounts", await host.Get<ILocalizationService>().GetResourceAsync(MenuKey));
        Assert.Equal(4, CdonPlugin.ScheduleTasks.Length);
        foreach (var (name, seconds, type) in CdonPlugin.ScheduleTasks)
        {
            var task = await host.Get<IScheduleTaskService>().GetTaskByTypeAsync(CdonPlugin.GetTaskType(name));
            Assert.Equal((name, seconds, true), (task.Name, task.Seconds, task.Enabled));
            // The runner must resolve the stored type string back to the job class, or the task
            // could not run.
            Assert.Equal(type, ScheduleTaskRunner.FindTaskType(task.Type));
        }
    }

    [Fact]
    public async Task Install_CreatesTheTablesAndIndexesUnderThePluginsNames_UninstallRemovesSettingsResourcesTasksAndTables()
    {
        // This separate host is disposed at the end of the test, which also deletes its database
        // file.
        using var own = new TestHost();
        var plugin = own.Get<CdonPlugin>();
        await NopHost.InstallPluginAsync(own.Get<IServiceProvider>(), plugin);
        // Each row reads "table index" and is split on the space; only tables with the plug-in's
        // name prefix are kept.
        var indexes = own.Get<DataConnection>().Query<string>("SELECT tbl_name || ' ' || name FROM sqlite_master WHERE type = 'index' AND name NOT LIKE 'sqlite%'")
            .Select(row => row.Split(' ')).Where(row => row[0].StartsWith("ZENDATRA_")).ToList();
        Assert.Equal(12, indexes.Count);
        // Each index name must start with IX_, the table name and an underscore.
        Assert.All(indexes, index => Assert.StartsWith($"IX_{index[0]}_", index[1]));
        await NopHost.UninstallPluginAsync(own.Get<IServiceProvider>(), plugin);

        // Reading 0 again shows uninstall deleted the saved settings.
        Assert.Equal(0, (await own.Get<ISettingService>().LoadSettingAsync<CdonMarketplaceSettings>()).MaxAttempts);
        // Getting the key itself back shows the resource text was removed.
        Assert.Equal(MenuKey, await own.Get<ILocalizationService>().GetResourceAsync(MenuKey));
        foreach (var (name, _, _) in CdonPlugin.ScheduleTasks)
            Assert.Null(await own.Get<IScheduleTaskService>().GetTaskByTypeAsync(CdonPlugin.GetTaskType(name)));
        var tables = own.Get<DataConnection>().Query<string>("SELECT name FROM sqlite_master WHERE type = 'table'").ToList();
        // The host's own Order table survives; only the plug-in's five tables must be gone.
        Assert.Contains("Order", tables);
        Assert.Empty(new[] { SchemaMigration.AccountTableName, SchemaMigration.ArticleTableName, SchemaMigration.CategoryMapTableName,
            SchemaMigration.OrderTableName, SchemaMigration.LogTableName }.Intersect(tables));
    }

    [Fact]
    public async Task AdminMenu_GetsThePluginsEntries()
    {
        await host.Get<CdonPlugin>().InstallAsync();

        // ActivatorUtilities builds AdminMenu with its constructor dependencies taken from the
        // test scope.
        var root = await ActivatorUtilities.CreateInstance<AdminMenu>(host.Get<IServiceProvider>()).GetRootNodeAsync();

        // Six entries hang under the plug-in's node, and the articles entry sits under the host's
        // Catalog node instead.
        Assert.Equal(6, root.GetItemBySystemName(CdonDefaults.SystemName).ChildNodes.Count);
        Assert.Equal("Accounts", root.GetItemBySystemName(CdonDefaults.SystemName + ".CdonAccounts").Title);
        Assert.NotNull(root.GetItemBySystemName("Catalog").GetItemBySystemName(CdonDefaults.SystemName + ".CdonArticles"));
    }

    [Theory]
    [InlineData(typeof(UploadArticlesTask))]
    [InlineData(typeof(SendShipmentsTask))]
    [InlineData(typeof(SyncPriceStockTask))]
    public async Task Task_RunsItsJob_WhichAnswersWithTheLicenceMessage(Type type)
    {
        var task = await InstalledTaskAsync(type);

        var logs = await RunAsync(task);

        // Reloads the task to see the times the runner stored: the run started but never recorded
        // a success.
        task = await host.Get<IScheduleTaskService>().GetTaskByIdAsync(task.Id);
        Assert.NotNull(task.LastStartUtc);
        Assert.Null(task.LastSuccessUtc);
        Assert.Contains(logs, log => log.LogLevel == LogLevel.Error && log.ShortMessage.Contains(task.Name) && log.ShortMessage.Contains("CDON plugin"));
    }

    [Fact]
    public async Task ImportOrdersTask_AlsoDeletesOldLogRecords()
    {
        var task = await InstalledTaskAsync(typeof(ImportOrdersTask));
        var logs = host.Get<IRepository<CdonLog>>();
        // One row is 400 days old and one is current; neither has an account.
        await logs.InsertAsync(new CdonLog { Message = "old", CreatedOnUtc = Now.AddDays(-400) }, false);
        await logs.InsertAsync(new CdonLog { Message = "new", CreatedOnUtc = Now }, false);

        var hostLogs = await RunAsync(task);

        Assert.DoesNotContain(logs.Table.ToList(), log => log.Message == "old");
        Assert.Contains(logs.Table.ToList(), log => log.Message == "new");
        // The job still logs the same error as the other tasks after the log cleanup has run.
        Assert.Contains(hostLogs, log => log.ShortMessage.Contains(task.Name) && log.ShortMessage.Contains("CDON plugin"));
    }

    [Fact]
    public async Task DeletePersonalData_ClearsTheAddressesOfOrdersPastTheRetention_KeepsNewerOnes()
    {
        await host.Get<CdonPlugin>().InstallAsync();
        // Reads the installed retention so the two orders can be placed one day on each side of
        // it.
        var days = (await host.Get<ISettingService>().LoadSettingAsync<CdonMarketplaceSettings>()).PiiRetentionDays;
        var (old, recent) = ((await host.InsertAsync(new Address { LastName = "Lee", PhoneNumber = "555", CreatedOnUtc = Now }))[0],
            (await host.InsertAsync(new Address { LastName = "Lee", PhoneNumber = "555", CreatedOnUtc = Now }))[0]);
        var (_, oldRecord) = await ImportedOrderAsync(_ => { }, old.Id, days + 1);
        await ImportedOrderAsync(_ => { }, recent.Id, days - 1);

        await host.Get<CdonManager>().DeletePersonalDataAsync();

        var addresses = host.Get<IRepository<Address>>().Table;
        // The old address has its last name replaced by PiiRemovedText and its phone cleared;
        // AsEnumerable moves the tuple projection into memory.
        Assert.Equal((CdonDefaults.PiiRemovedText, null), addresses.Where(a => a.Id == old.Id).AsEnumerable().Select(a => (a.LastName, a.PhoneNumber)).Single());
        Assert.Equal(("Lee", "555"), addresses.Where(a => a.Id == recent.Id).AsEnumerable().Select(a => (a.LastName, a.PhoneNumber)).Single());
        // The record gets PiiDeletedOnUtc, which GetOrdersForPiiCleanupAsync filters out on later
        // runs.
        Assert.NotNull((await host.Get<CdonOrderService>().GetByCdonOrderIdAsync(oldRecord.CdonOrderId)).PiiDeletedOnUtc);
    }

    [Fact]
    public async Task OrderCancelled_ReachesCancelOnCdon()
    {
        var (order, record) = await ImportedOrderAsync(account => account.CancelOnCdon = true);

        // Cancelling through the host's order processing raises the event the plug-in handles for
        // accounts with CancelOnCdon set.
        await host.Get<IOrderProcessingService>().CancelOrderAsync(order, false);

        // The record then needs no shipment, and an order note names the marketplace order id and
        // says it was not cancelled automatically.
        Assert.Equal(CdonShipmentStatus.NotRequired, (await host.Get<CdonOrderService>().GetByOrderIdAsync(order.Id)).ShipmentStatus);
        Assert.Contains(host.Get<IRepository<OrderNote>>().Table.Where(note => note.OrderId == order.Id).ToList(),
            note => note.Note.Contains("not cancelled automatically") && note.Note.Contains(record.CdonOrderId));
    }

    [Fact]
    public async Task ShipmentSent_QueuesTheShipment()
    {
        var (order, _) = await ImportedOrderAsync(account => account.UploadShipments = true);
        var shipment = (await host.InsertAsync(new Shipment { OrderId = order.Id, TrackingNumber = "T1", CreatedOnUtc = Now }))[0];

        // Shipping through the host moves the record from WaitingForShipment to Pending, which
        // GetOrdersForShipmentAsync lists first.
        await host.Get<IOrderProcessingService>().ShipAsync(shipment, false);

        Assert.Equal(CdonShipmentStatus.Pending, (await host.Get<CdonOrderService>().GetByOrderIdAsync(order.Id)).ShipmentStatus);
    }
}
