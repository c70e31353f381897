/*
 * Checks the queries the article service uses to pick work for the jobs: what to upload, what has
 * changed, what to refresh, price and stock pages, and products still to list. It also covers
 * retrying failed articles, status counts, search, and how a CDON category is resolved from maps,
 * parent categories and defaults. Each test seeds rows through the host shared by the class and
 * creates its own account, so every query is scoped by that account's id. Expected orders and
 * limits are traced from the rows each test inserts.
 */
using MelveVo.Plugin.Marketplace.Cdon.Domain;
using MelveVo.Plugin.Marketplace.Cdon.Services;
using Nop.Core.Domain.Catalog;
using Xunit;

namespace MelveVo.Plugin.Marketplace.Cdon.Tests;

public class ArticleServiceTests(TestHost host) : IClassFixture<TestHost>
{
    private static readonly DateTime Now = DateTime.UtcNow;
    /// <summary>
    /// Per instance, and xUnit creates one instance per test, so the S-numbers start again in each
    /// test.
    /// </summary>
    private int _sku;

    private CdonArticleService Service => host.Get<CdonArticleService>();

    /// <summary>
    /// The default CDON category id ends up as the final fallback in category resolution.
    /// </summary>
    private async Task<CdonAccount> AccountAsync(string defaultCategoryId = "1") =>
        (await host.InsertAsync(new CdonAccount { Name = "A", DefaultCategoryId = defaultCategoryId, CreatedOnUtc = Now, UpdatedOnUtc = Now }))[0];

    /// <summary>
    /// updatedOnUtc decides whether a product counts as changed after its article was submitted.
    /// </summary>
    private async Task<Product> ProductAsync(DateTime updatedOnUtc, bool published = true, bool deleted = false) =>
        (await host.InsertAsync(new Product { Name = "P", Published = published, Deleted = deleted, UpdatedOnUtc = updatedOnUtc }))[0];

    /// <summary>
    /// A productId of 0 leaves the article without a product; the callback runs before the insert,
    /// so the states it sets are the ones stored.
    /// </summary>
    private async Task<CdonArticle> ArticleAsync(int accountId, CdonArticleStatus status, Action<CdonArticle> set = null, int productId = 0)
    {
        var article = new CdonArticle { AccountId = accountId, ProductId = productId, Sku = $"S{++_sku}", Status = status, CreatedOnUtc = Now, UpdatedOnUtc = Now };
        set?.Invoke(article);
        return (await host.InsertAsync(article))[0];
    }

    private static int[] Ids(IEnumerable<CdonArticle> articles) => articles.Select(article => article.Id).ToArray();

    [Fact]
    public async Task ArticlesToUpload_ArePendingOrDueErrors_OldestFirst_Limited()
    {
        var account = await AccountAsync();
        var pending = await ArticleAsync(account.Id, CdonArticleStatus.Pending);
        // An error article whose next attempt is already due is queued again; the one due in an
        // hour is not.
        var dueError = await ArticleAsync(account.Id, CdonArticleStatus.Error, a => a.NextAttemptOnUtc = Now.AddMinutes(-1));
        await ArticleAsync(account.Id, CdonArticleStatus.Error, a => a.NextAttemptOnUtc = Now.AddHours(1));
        await ArticleAsync(account.Id, CdonArticleStatus.Submitted);
        await ArticleAsync(account.Id, CdonArticleStatus.Abandoned);
        // A pending article of another account must not appear in this account's queue.
        await ArticleAsync((await AccountAsync()).Id, CdonArticleStatus.Pending);
        var third = await ArticleAsync(account.Id, CdonArticleStatus.Pending);

        // Only pending articles and errors that are due qualify, in insertion order; a limit of 2
        // keeps the first two, pending and dueError.
        Assert.Equal([pending.Id, dueError.Id, third.Id], Ids(await Service.GetArticlesToUploadAsync(account.Id, Now, 10)));
        Assert.Equal([pending.Id, dueError.Id], Ids(await Service.GetArticlesToUploadAsync(account.Id, Now, 2)));
    }

    [Fact]
    public async Task ChangedArticles_AreOnCdonWithoutHashOrWithProductUpdatedAfterSubmit()
    {
        var account = await AccountAsync();
        var old = await ProductAsync(Now.AddDays(-2));
        var updated = await ProductAsync(Now);
        // Marks an article as sent a day ago with a CDON id and a data hash.
        void Sent(CdonArticle a) { a.ArticleId = "C" + a.Sku; a.DataHash = "h"; a.SubmittedOnUtc = Now.AddDays(-1); }

        // Active with a CDON id but no hash, so it is picked up even though its product has not
        // changed.
        var requeued = await ArticleAsync(account.Id, CdonArticleStatus.Active, a => { Sent(a); a.DataHash = null; }, old.Id);
        // Its product was updated at Now, after the submit a day earlier, so it counts as changed.
        var productChanged = await ArticleAsync(account.Id, CdonArticleStatus.Submitted, Sent, updated.Id);
        // Active with a hash and an old product, so it is unchanged and left out.
        await ArticleAsync(account.Id, CdonArticleStatus.Active, Sent, old.Id);
        // Removed and Error articles are left out even without a hash, and an Inactive article
        // with no CDON id is left out too.
        await ArticleAsync(account.Id, CdonArticleStatus.Removed, a => { Sent(a); a.DataHash = null; }, old.Id);
        await ArticleAsync(account.Id, CdonArticleStatus.Error, a => { Sent(a); a.DataHash = null; }, old.Id);
        await ArticleAsync(account.Id, CdonArticleStatus.Inactive, a => { Sent(a); a.ArticleId = null; }, updated.Id);

        // Order() sorts the ids because only membership is asserted here; a limit of 1 returns one
        // row and a limit of 0 returns none.
        Assert.Equal([requeued.Id, productChanged.Id], Ids(await Service.GetChangedArticlesAsync(account.Id, 10)).Order());
        Assert.Single(await Service.GetChangedArticlesAsync(account.Id, 1));
        Assert.Empty(await Service.GetChangedArticlesAsync(account.Id, 0));
    }

    [Fact]
    public async Task ArticlesToRefresh_AreSubmittedAfterDelayOrProcessedAfterInterval_LeastRecentlyCheckedFirst()
    {
        var account = await AccountAsync();
        // Submitted articles qualify once they were submitted more than 5 minutes ago; processed
        // articles qualify when last checked more than 24 hours ago.
        var submittedBefore = Now.AddMinutes(-5);
        var checkedBefore = Now.AddHours(-24);

        var submitted = await ArticleAsync(account.Id, CdonArticleStatus.Submitted, a => a.SubmittedOnUtc = Now.AddMinutes(-10));
        // Submitted only a minute ago, so too recent to check.
        await ArticleAsync(account.Id, CdonArticleStatus.Submitted, a => a.SubmittedOnUtc = Now.AddMinutes(-1));
        // Submitted an hour ago but checked a minute ago, so the recent check keeps it out.
        await ArticleAsync(account.Id, CdonArticleStatus.Submitted, a => { a.SubmittedOnUtc = Now.AddHours(-1); a.LastStatusCheckUtc = Now.AddMinutes(-1); });
        var staleActive = await ArticleAsync(account.Id, CdonArticleStatus.Active, a => a.LastStatusCheckUtc = Now.AddDays(-2));
        await ArticleAsync(account.Id, CdonArticleStatus.Active, a => a.LastStatusCheckUtc = Now.AddHours(-1));
        // Never checked, so it qualifies at once; the Error article is left out whatever its
        // submit time.
        var inactive = await ArticleAsync(account.Id, CdonArticleStatus.Inactive);
        await ArticleAsync(account.Id, CdonArticleStatus.Error, a => a.SubmittedOnUtc = Now.AddDays(-3));

        // Articles never checked come first, then the one last checked two days ago; a limit of 2
        // cuts the list to two rows.
        Assert.Equal([submitted.Id, inactive.Id, staleActive.Id],
            Ids(await Service.GetArticlesToRefreshAsync(account.Id, submittedBefore, checkedBefore, 10)));
        Assert.Equal(2, (await Service.GetArticlesToRefreshAsync(account.Id, submittedBefore, checkedBefore, 2)).Count);
    }

    [Fact]
    public async Task PriceStockPages_FollowTheLastId_AndSkipRemovedAndUnsubmitted()
    {
        var account = await AccountAsync();
        var first = await ArticleAsync(account.Id, CdonArticleStatus.Active, a => a.ArticleId = "1");
        await ArticleAsync(account.Id, CdonArticleStatus.Removed, a => a.ArticleId = "2");
        await ArticleAsync(account.Id, CdonArticleStatus.Pending);
        var second = await ArticleAsync(account.Id, CdonArticleStatus.Inactive, a => a.ArticleId = "3");
        var third = await ArticleAsync(account.Id, CdonArticleStatus.Submitted, a => a.ArticleId = "4");

        // Keyset paging: a last id of 0 starts at the beginning, and the Removed article and the
        // Pending one without a CDON id are skipped.
        Assert.Equal([first.Id, second.Id], Ids(await Service.GetPriceStockArticlesAsync(account.Id, 0, 2)));
        // Passing second.Id returns only rows after it, and after the last row the page is empty.
        Assert.Equal([third.Id], Ids(await Service.GetPriceStockArticlesAsync(account.Id, second.Id, 2)));
        Assert.Empty(await Service.GetPriceStockArticlesAsync(account.Id, third.Id, 2));
    }

    [Fact]
    public async Task ProductsToList_ArePublishedProductsWithoutAnArticleOfTheAccount()
    {
        var account = await AccountAsync();
        var free = await ProductAsync(Now);
        var listed = await ProductAsync(Now);
        var unpublished = await ProductAsync(Now, published: false);
        var deleted = await ProductAsync(Now, deleted: true);
        // Even a Skipped article counts as listed, so its product must not be offered again.
        await ArticleAsync(account.Id, CdonArticleStatus.Skipped, productId: listed.Id);

        // The limit is large enough to cover every product other tests have inserted into the
        // shared tables.
        var ids = await Service.GetProductIdsToListAsync(account, 100000);

        Assert.Contains(free.Id, ids);
        Assert.DoesNotContain(listed.Id, ids);
        Assert.DoesNotContain(unpublished.Id, ids);
        Assert.DoesNotContain(deleted.Id, ids);
    }

    [Fact]
    public async Task RetryFailed_RequeuesErrors_AndSearchAndCountsFilter()
    {
        var account = await AccountAsync();
        var product = await ProductAsync(Now);
        await host.InsertAsync(new ProductCategory { ProductId = product.Id, CategoryId = 77 });
        await ArticleAsync(account.Id, CdonArticleStatus.Error, a => { a.Attempts = 3; a.NextAttemptOnUtc = Now.AddDays(1); }, product.Id);
        await ArticleAsync(account.Id, CdonArticleStatus.Abandoned);
        await ArticleAsync(account.Id, CdonArticleStatus.Active, a => a.Gtin = "7350000000001");

        // The Error and Abandoned articles are requeued, giving 2; the Active one is untouched.
        Assert.Equal(2, await Service.RetryFailedArticlesAsync(account.Id));
        var queued = await Service.GetArticlesToUploadAsync(account.Id, Now, 10);
        Assert.Equal(2, queued.Count);
        // Both come back as Pending and due now, with their attempt counters reset to 0.
        Assert.All(queued, a => Assert.Equal(0, a.Attempts));

        var counts = (await Service.GetStatusCountsAsync()).Where(c => c.AccountId == account.Id).ToList();
        // Counts are grouped per account and status; after the retry this account has 2 Pending
        // and 1 Active.
        Assert.Equal([(CdonArticleStatus.Pending, 2), (CdonArticleStatus.Active, 1)], counts.OrderBy(c => c.Status).Select(c => (c.Status, c.Count)));

        // Category search goes through the product's category link, and text search matches a GTIN
        // prefix.
        Assert.Single(await Service.SearchArticlesAsync(account.Id, categoryId: 77));
        Assert.Single(await Service.SearchArticlesAsync(account.Id, searchText: "73500"));
        Assert.Equal(2, (await Service.SearchArticlesAsync(account.Id, statusId: (int)CdonArticleStatus.Pending)).TotalCount);
    }

    [Fact]
    public async Task Categories_ArticleOverride_ThenOwnMap_ThenParents_ThenAccountDefault()
    {
        var account = await AccountAsync("900");
        var root = (await host.InsertAsync(new Category { Name = "Root" }))[0];
        var child = (await host.InsertAsync(new Category { Name = "Child", ParentCategoryId = root.Id }))[0];
        var leaf = (await host.InsertAsync(new Category { Name = "Leaf", ParentCategoryId = child.Id }))[0];
        var direct = (await host.InsertAsync(new Category { Name = "Direct", ParentCategoryId = root.Id }))[0];
        var loose = (await host.InsertAsync(new Category { Name = "Loose" }))[0];
        await Service.SaveCategoryMapAsync(account.Id, root.Id, "100", "Root path");
        // The path may be null.
        await Service.SaveCategoryMapAsync(account.Id, direct.Id, "300", null);

        // The leaf inherits root's map through child; the tuple holds the id, the path and the
        // category that supplied them.
        Assert.Equal(("100", "Root path", root.Id), await Service.GetInheritedCategoryAsync(account, leaf.Id));
        // Only ancestors are searched, so root, which has its own map but no parent, falls back to
        // the account default with source 0.
        Assert.Equal(("900", null, 0), await Service.GetInheritedCategoryAsync(account, root.Id));

        async Task<string> EffectiveAsync(CdonArticle article, params int[] categoryIds)
        {
            var product = await ProductAsync(Now);
            // DisplayOrder follows the argument order, which sets the order in which the product's
            // categories are tried.
            for (var i = 0; i < categoryIds.Length; i++)
                await host.InsertAsync(new ProductCategory { ProductId = product.Id, CategoryId = categoryIds[i], DisplayOrder = i });
            return await Service.GetEffectiveCategoryAsync(account, product.Id, article);
        }

        // Loose has no map of its own or through parents, so the leaf's inherited 100 is used.
        Assert.Equal("100", await EffectiveAsync(null, loose.Id, leaf.Id));
        // Own maps on any of the product's categories win over inheritance, so direct's 300 beats
        // leaf's inherited 100 even though leaf comes first.
        Assert.Equal("300", await EffectiveAsync(null, leaf.Id, direct.Id));
        Assert.Equal("900", await EffectiveAsync(null, loose.Id));
        Assert.Equal("900", await EffectiveAsync(null));
        // An article override wins over every map; without the CategoryOverride flag its
        // CdonCategoryId is ignored.
        Assert.Equal("555", await EffectiveAsync(new CdonArticle { CategoryOverride = true, CdonCategoryId = "555" }, direct.Id));
        Assert.Equal("300", await EffectiveAsync(new CdonArticle { CdonCategoryId = "555" }, direct.Id));

        // Saving a blank id removes root's map, so only direct remains and the leaf falls back to
        // the account default of 900.
        await Service.SaveCategoryMapAsync(account.Id, root.Id, " ", null);
        Assert.Equal([direct.Id], (await Service.GetCategoryMapsAsync(account.Id)).Keys);
        Assert.Equal("900", await EffectiveAsync(null, leaf.Id));
    }
}
