/*
 * Tests the order service's work queues and lookups against order records inserted directly into
 * the shared test database. Each test creates a fresh account and builds records from one default:
 * imported, in the created state, waiting for shipment and linked to host order 1. Each record
 * changes one field, so it shows one reason to be included or left out. Results are compared as id
 * arrays, which checks both the filter and the order the service returns, and a second call with a
 * small limit checks the cap.
 */
using MelveVo.Plugin.Marketplace.Cdon.Domain;
using MelveVo.Plugin.Marketplace.Cdon.Services;
using Xunit;

namespace MelveVo.Plugin.Marketplace.Cdon.Tests;

public class OrderServiceTests(TestHost host) : IClassFixture<TestHost>
{
    /// <summary>
    /// One fixed time for every record and query, so offsets such as Now.AddMinutes(-1) compare
    /// predictably against the values passed in.
    /// </summary>
    private static readonly DateTime Now = DateTime.UtcNow;
    /// <summary>
    /// Shared by all tests in the class; Interlocked.Increment gives O1, O2 and so on, so each
    /// record's marketplace order id is distinct.
    /// </summary>
    private static int _number;

    private CdonOrderService Service => host.Get<CdonOrderService>();

    private async Task<int> AccountIdAsync() =>
        (await host.InsertAsync(new CdonAccount { Name = "A", CreatedOnUtc = Now, UpdatedOnUtc = Now }))[0].Id;

    /// <summary>
    /// The optional setter runs after the defaults and before the insert, so it overrides any
    /// default field.
    /// </summary>
    private async Task<CdonOrder> OrderAsync(int accountId, Action<CdonOrder> set = null)
    {
        var record = new CdonOrder
        {
            AccountId = accountId, CdonOrderId = $"O{Interlocked.Increment(ref _number)}", OrderId = 1, CdonState = CdonDefaults.OrderStateCreated,
            ImportStatus = CdonOrderImportStatus.Imported, ShipmentStatus = CdonShipmentStatus.WaitingForShipment, CreatedOnUtc = Now, UpdatedOnUtc = Now
        };
        set?.Invoke(record);
        return (await host.InsertAsync(record))[0];
    }

    private static int[] Ids(IEnumerable<CdonOrder> records) => records.Select(record => record.Id).ToArray();

    [Fact]
    public async Task OrdersToAccept_AreImportedCreatedUnacceptedWithAttemptsLeft()
    {
        var accountId = await AccountIdAsync();
        var due = await OrderAsync(accountId);
        var retried = await OrderAsync(accountId, o => o.AcceptAttempts = 2);
        // With a maximum of 3 attempts, this record is left out while the one with 2 attempts
        // stays in. The next four show the other exclusions: already accepted, no host order,
        // accepted state and a different account.
        await OrderAsync(accountId, o => o.AcceptAttempts = 3);
        await OrderAsync(accountId, o => o.AcceptedOnUtc = Now);
        await OrderAsync(accountId, o => o.OrderId = 0);
        await OrderAsync(accountId, o => o.CdonState = CdonDefaults.OrderStateAccepted);
        await OrderAsync(await AccountIdAsync());

        Assert.Equal([due.Id, retried.Id], Ids(await Service.GetOrdersToAcceptAsync(accountId, 3, 10)));
        // A limit of 1 keeps only the first match, the one inserted first.
        Assert.Equal([due.Id], Ids(await Service.GetOrdersToAcceptAsync(accountId, 3, 1)));
    }

    [Fact]
    public async Task OrdersForShipment_AreDuePendingOrFailedFirst_ThenWaiting()
    {
        var accountId = await AccountIdAsync();
        var waiting = await OrderAsync(accountId);
        var pending = await OrderAsync(accountId, o => o.ShipmentStatus = CdonShipmentStatus.Pending);
        // A failed record whose next attempt time is a minute ago is due; the next one, an hour
        // ahead, is not.
        var failedDue = await OrderAsync(accountId, o => { o.ShipmentStatus = CdonShipmentStatus.Failed; o.NextShipmentAttemptOnUtc = Now.AddMinutes(-1); });
        await OrderAsync(accountId, o => { o.ShipmentStatus = CdonShipmentStatus.Failed; o.NextShipmentAttemptOnUtc = Now.AddHours(1); });
        foreach (var status in new[] { CdonShipmentStatus.Sent, CdonShipmentStatus.NotRequired, CdonShipmentStatus.Abandoned, CdonShipmentStatus.None })
            await OrderAsync(accountId, o => o.ShipmentStatus = status);
        await OrderAsync(accountId, o => { o.OrderId = 0; o.ShipmentStatus = CdonShipmentStatus.Pending; });

        // Pending and due failed records come before the waiting one, even though waiting was
        // inserted first; a limit of 2 therefore drops waiting.
        Assert.Equal([pending.Id, failedDue.Id, waiting.Id], Ids(await Service.GetOrdersForShipmentAsync(accountId, Now, 10)));
        Assert.Equal([pending.Id, failedDue.Id], Ids(await Service.GetOrdersForShipmentAsync(accountId, Now, 2)));
    }

    [Fact]
    public async Task OrdersToReconcile_AreOpenImportedOrdersNotSeenInThisRun()
    {
        var accountId = await AccountIdAsync();
        var runStart = Now.AddMinutes(-1);
        // Uses the last entry of OpenStates so these records count as open.
        void Open(CdonOrder o) => o.CdonState = CdonDefaults.OpenStates[^1];

        // Last seen a day before runStart means not seen in this run; neverSeen has no
        // LastSeenOnUtc and also qualifies. The next three are excluded: seen after runStart,
        // fulfilled, and without a host order.
        var unseen = await OrderAsync(accountId, o => { Open(o); o.LastSeenOnUtc = Now.AddDays(-1); });
        var neverSeen = await OrderAsync(accountId, Open);
        await OrderAsync(accountId, o => { Open(o); o.LastSeenOnUtc = Now; });
        await OrderAsync(accountId, o => { o.CdonState = CdonDefaults.OrderStateFulfilled; o.LastSeenOnUtc = Now.AddDays(-1); });
        await OrderAsync(accountId, o => { Open(o); o.OrderId = 0; });

        Assert.Equal([unseen.Id, neverSeen.Id], Ids(await Service.GetOrdersToReconcileAsync(accountId, runStart, 10)));
        Assert.Single(await Service.GetOrdersToReconcileAsync(accountId, runStart, 1));
    }

    [Fact]
    public async Task OrdersForPiiCleanup_AreImportedBeforeTheRetentionAndNotCleanedYet()
    {
        var accountId = await AccountIdAsync();
        var old = await OrderAsync(accountId, o => o.CreatedOnUtc = Now.AddDays(-40));
        var recent = await OrderAsync(accountId, o => o.CreatedOnUtc = Now.AddDays(-5));
        var cleaned = await OrderAsync(accountId, o => { o.CreatedOnUtc = Now.AddDays(-40); o.PiiDeletedOnUtc = Now.AddDays(-1); });
        var noOrder = await OrderAsync(accountId, o => { o.CreatedOnUtc = Now.AddDays(-40); o.OrderId = 0; });

        // Other tests' records share the database, so a large limit and Contains checks are used
        // instead of an exact list. With a 30-day cutoff, the 40-day-old record qualifies and the
        // 5-day-old one does not.
        var ids = Ids(await Service.GetOrdersForPiiCleanupAsync(Now.AddDays(-30), 100000));

        Assert.Contains(old.Id, ids);
        Assert.DoesNotContain(recent.Id, ids);
        Assert.DoesNotContain(cleaned.Id, ids);
        Assert.DoesNotContain(noOrder.Id, ids);
    }

    [Fact]
    public async Task Lookups_FindRecordsByCdonOrderIdAndCheckout()
    {
        var accountId = await AccountIdAsync();
        var first = await OrderAsync(accountId, o => { o.CustomerOrderId = "C1"; o.OrderId = 501; });
        var second = await OrderAsync(accountId, o => o.CustomerOrderId = "C1");

        // The same-checkout lookup returns the other record with the same CustomerOrderId, not the
        // record passed in.
        Assert.Equal(second.Id, (await Service.GetSameCheckoutOrdersAsync(first)).Single().Id);
        Assert.Equal(first.Id, (await Service.GetByOrderIdAsync(501)).Id);
        // The record is still found despite the leading space in the id.
        Assert.Equal(first.Id, (await Service.GetByCdonOrderIdAsync(" " + first.CdonOrderId)).Id);
        Assert.Equal(second.Id, (await Service.GetByCdonOrderIdsAsync([second.CdonOrderId, "none"]))[second.CdonOrderId].Id);
        // The cdonOrderId filter with "C1" matches both records through their CustomerOrderId.
        Assert.Equal(2, (await Service.SearchOrdersAsync(accountId, cdonOrderId: "C1")).TotalCount);
    }
}
