using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Marketplace.Cdon.Domain;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Data;

namespace MelveVo.Plugin.Marketplace.Cdon.Services;

/// <summary>
/// CDON articles (upload queue) and category map service
/// </summary>
public class CdonArticleService
{
    #region Fields

    protected readonly IRepository<Category> _categoryRepository;
    protected readonly IRepository<CdonArticle> _articleRepository;
    protected readonly IRepository<CdonCategoryMap> _categoryMapRepository;
    protected readonly IRepository<Product> _productRepository;
    protected readonly IRepository<ProductCategory> _productCategoryRepository;

    #endregion

    #region Ctor

    public CdonArticleService(IRepository<Category> categoryRepository,
        IRepository<CdonArticle> articleRepository,
        IRepository<CdonCategoryMap> categoryMapRepository,
        IRepository<Product> productRepository,
        IRepository<ProductCategory> productCategoryRepository)
    {
        _categoryRepository = categoryRepository;
        _articleRepository = articleRepository;
        _categoryMapRepository = categoryMapRepository;
        _productRepository = productRepository;
        _productCategoryRepository = productCategoryRepository;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Finds the nearest mapped parent category of a category
    /// </summary>
    /// <param name="maps">Category maps of the account by store category ID</param>
    /// <param name="categoryId">Store category ID</param>
    /// <returns>The map and the ID of the category it belongs to; null when no parent is mapped</returns>
    protected virtual async Task<(CdonCategoryMap Map, int CategoryId)> FindMappedParentAsync(IDictionary<int, CdonCategoryMap> maps, int categoryId)
    {
        var visited = new HashSet<int> { categoryId };
        var category = await _categoryRepository.GetByIdAsync(categoryId);

        while (category != null && category.ParentCategoryId > 0 && visited.Add(category.ParentCategoryId))
        {
            if (maps.TryGetValue(category.ParentCategoryId, out var map))
                return (map, category.ParentCategoryId);

            category = await _categoryRepository.GetByIdAsync(category.ParentCategoryId);
        }

        return (null, 0);
    }

    #endregion

    #region Articles

    /// <summary>
    /// Gets the article of a product (or of one of its attribute combinations)
    /// </summary>
    /// <param name="accountId">Account identifier</param>
    /// <param name="productId">Product identifier</param>
    /// <param name="combinationId">Attribute combination identifier; 0 for the product itself</param>
    /// <returns>The article</returns>
    public virtual async Task<CdonArticle> GetArticleAsync(int accountId, int productId, int combinationId = 0)
    {
        return await _articleRepository.Table
            .Where(article => article.AccountId == accountId && article.ProductId == productId && article.CombinationId == combinationId)
            .OrderBy(article => article.Id)
            .FirstOrDefaultAsync();
    }

    /// <summary>
    /// Gets an article by its SKU
    /// </summary>
    /// <param name="accountId">Account identifier</param>
    /// <param name="sku">SKU</param>
    /// <returns>The article</returns>
    public virtual async Task<CdonArticle> GetArticleBySkuAsync(int accountId, string sku)
    {
        if (string.IsNullOrEmpty(sku))
            return null;

        return await _articleRepository.Table
            .Where(article => article.AccountId == accountId && article.Sku == sku)
            .FirstOrDefaultAsync();
    }

    /// <summary>
    /// Gets an article by its CDON article ID
    /// </summary>
    /// <param name="accountId">Account identifier</param>
    /// <param name="articleId">CDON article ID</param>
    /// <returns>The article</returns>
    public virtual async Task<CdonArticle> GetArticleByArticleIdAsync(int accountId, string articleId)
    {
        articleId = articleId?.Trim();
        if (string.IsNullOrEmpty(articleId))
            return null;

        return await _articleRepository.Table
            .Where(article => article.AccountId == accountId && article.ArticleId == articleId)
            .OrderBy(article => article.Id)
            .FirstOrDefaultAsync();
    }

    /// <summary>
    /// Gets the articles with the given SKUs
    /// </summary>
    /// <param name="accountId">Account identifier</param>
    /// <param name="skus">SKUs</param>
    /// <returns>The articles</returns>
    public virtual async Task<IList<CdonArticle>> GetArticlesBySkusAsync(int accountId, IList<string> skus)
    {
        var values = skus.Where(sku => !string.IsNullOrEmpty(sku)).Select(sku => sku.Trim()).Distinct().ToList();
        if (!values.Any())
            return new List<CdonArticle>();

        return await _articleRepository.Table
            .Where(article => article.AccountId == accountId && values.Contains(article.Sku))
            .ToListAsync();
    }

    /// <summary>
    /// Gets articles by identifiers
    /// </summary>
    /// <param name="articleIds">Article identifiers</param>
    /// <returns>The articles</returns>
    public virtual async Task<IList<CdonArticle>> GetArticlesByIdsAsync(IList<int> articleIds)
    {
        var ids = articleIds?.Distinct().ToList() ?? new List<int>();
        if (!ids.Any())
            return new List<CdonArticle>();

        return await _articleRepository.Table
            .Where(article => ids.Contains(article.Id))
            .OrderBy(article => article.Id)
            .ToListAsync();
    }

    /// <summary>
    /// Gets the articles of a product (the product itself and its attribute combinations)
    /// </summary>
    /// <param name="productId">Product identifier</param>
    /// <param name="accountId">Account identifier</param>
    /// <returns>The articles</returns>
    public virtual async Task<IList<CdonArticle>> GetArticlesByProductAsync(int productId, int accountId)
    {
        return await _articleRepository.Table
            .Where(article => article.ProductId == productId && article.AccountId == accountId)
            .OrderBy(article => article.CombinationId)
            .ThenBy(article => article.Id)
            .ToListAsync();
    }

    /// <summary>
    /// Gets the waiting articles to create on CDON: pending ones and failed ones whose retry time has come
    /// </summary>
    /// <param name="accountId">Account identifier</param>
    /// <param name="utcNow">Current time (UTC)</param>
    /// <param name="count">Maximum number of articles</param>
    /// <returns>The articles, oldest first</returns>
    public virtual async Task<IList<CdonArticle>> GetArticlesToUploadAsync(int accountId, DateTime utcNow, int count)
    {
        return await _articleRepository.Table
            .Where(article => article.AccountId == accountId &&
                (article.StatusId == (int)CdonArticleStatus.Pending || article.StatusId == (int)CdonArticleStatus.Error) &&
                (article.NextAttemptOnUtc == null || article.NextAttemptOnUtc <= utcNow))
            .OrderBy(article => article.Id)
            .Take(count)
            .ToListAsync();
    }

    /// <summary>
    /// Gets the articles on CDON whose data changed since they were last sent:
    /// queued for an update (no data hash) or of a product updated after the last submission
    /// </summary>
    /// <param name="accountId">Account identifier</param>
    /// <param name="count">Maximum number of articles</param>
    /// <returns>The articles, least recently submitted first</returns>
    public virtual async Task<IList<CdonArticle>> GetChangedArticlesAsync(int accountId, int count)
    {
        if (count <= 0)
            return new List<CdonArticle>();

        var query = from article in _articleRepository.Table
                    join product in _productRepository.Table on article.ProductId equals product.Id
                    where article.AccountId == accountId &&
                        article.ArticleId != null && article.ArticleId != string.Empty &&
                        (article.StatusId == (int)CdonArticleStatus.Submitted ||
                            article.StatusId == (int)CdonArticleStatus.Active ||
                            article.StatusId == (int)CdonArticleStatus.Inactive) &&
                        (article.DataHash == null || article.SubmittedOnUtc == null || product.UpdatedOnUtc > article.SubmittedOnUtc)
                    orderby article.SubmittedOnUtc, article.Id
                    select article;

        return await query.Take(count).ToListAsync();
    }

    /// <summary>
    /// Gets the articles whose CDON status is due for a check: submitted ones after the submit delay,
    /// processed ones when their last check is older than the refresh interval
    /// </summary>
    /// <param name="accountId">Account identifier</param>
    /// <param name="submittedBeforeUtc">Submitted articles are checked when submitted (and last checked) before this time</param>
    /// <param name="checkedBeforeUtc">Processed articles are checked when last checked before this time</param>
    /// <param name="count">Maximum number of articles</param>
    /// <returns>The articles, least recently checked first</returns>
    public virtual async Task<IList<CdonArticle>> GetArticlesToRefreshAsync(int accountId, DateTime submittedBeforeUtc, DateTime checkedBeforeUtc, int count)
    {
        return await _articleRepository.Table
            .Where(article => article.AccountId == accountId &&
                ((article.StatusId == (int)CdonArticleStatus.Submitted && article.SubmittedOnUtc <= submittedBeforeUtc &&
                    (article.LastStatusCheckUtc == null || article.LastStatusCheckUtc <= submittedBeforeUtc)) ||
                ((article.StatusId == (int)CdonArticleStatus.Active || article.StatusId == (int)CdonArticleStatus.Inactive) &&
                    (article.LastStatusCheckUtc == null || article.LastStatusCheckUtc <= checkedBeforeUtc))))
            .OrderBy(article => article.LastStatusCheckUtc)
            .ThenBy(article => article.Id)
            .Take(count)
            .ToListAsync();
    }

    /// <summary>
    /// Gets a page of the articles on CDON for the price and stock synchronization (keyset paging by identifier)
    /// </summary>
    /// <param name="accountId">Account identifier</param>
    /// <param name="lastId">Identifier of the last article of the previous page; 0 for the first page</param>
    /// <param name="pageSize">Page size</param>
    /// <returns>The articles ordered by identifier</returns>
    public virtual async Task<IList<CdonArticle>> GetPriceStockArticlesAsync(int accountId, int lastId, int pageSize)
    {
        return await _articleRepository.Table
            .Where(article => article.AccountId == accountId && article.Id > lastId &&
                article.ArticleId != null && article.ArticleId != string.Empty &&
                article.StatusId != (int)CdonArticleStatus.Removed)
            .OrderBy(article => article.Id)
            .Take(pageSize)
            .ToListAsync();
    }

    /// <summary>
    /// Gets the products to list automatically: published products without an article (or skip marker) of the account
    /// </summary>
    /// <param name="account">CDON account</param>
    /// <param name="count">Maximum number of products</param>
    /// <returns>Product identifiers</returns>
    public virtual async Task<IList<int>> GetProductIdsToListAsync(CdonAccount account, int count)
    {
        var articles = _articleRepository.Table.Where(article => article.AccountId == account.Id);

        return await _productRepository.Table
            .Where(product => !product.Deleted && product.Published &&
                !articles.Any(article => article.ProductId == product.Id))
            .OrderBy(product => product.Id)
            .Select(product => product.Id)
            .Take(count)
            .ToListAsync();
    }

    /// <summary>
    /// Gets the number of articles per account and status
    /// </summary>
    /// <returns>Article counts</returns>
    public virtual async Task<IList<(int AccountId, CdonArticleStatus Status, int Count)>> GetStatusCountsAsync()
    {
        var counts = await _articleRepository.Table
            .GroupBy(article => new { article.AccountId, article.StatusId })
            .Select(group => new { group.Key.AccountId, group.Key.StatusId, Count = group.Count() })
            .ToListAsync();

        return counts.Select(item => (item.AccountId, (CdonArticleStatus)item.StatusId, item.Count)).ToList();
    }

    /// <summary>
    /// Searches the articles of an account
    /// </summary>
    /// <param name="accountId">Account identifier</param>
    /// <param name="statusId">Article status identifier; null to load all</param>
    /// <param name="searchText">Text in the SKU, GTIN, CDON article ID or product name</param>
    /// <param name="categoryId">Store category identifier of the product; null to load all</param>
    /// <param name="pageIndex">Page index</param>
    /// <param name="pageSize">Page size</param>
    /// <returns>The articles, newest first</returns>
    public virtual async Task<IPagedList<CdonArticle>> SearchArticlesAsync(int accountId, int? statusId = null, string searchText = null,
        int? categoryId = null, int pageIndex = 0, int pageSize = int.MaxValue)
    {
        var query = _articleRepository.Table.Where(article => article.AccountId == accountId);

        if (statusId.HasValue)
            query = query.Where(article => article.StatusId == statusId.Value);

        if (categoryId.HasValue)
            query = query.Where(article => _productCategoryRepository.Table
                .Any(mapping => mapping.ProductId == article.ProductId && mapping.CategoryId == categoryId.Value));

        searchText = searchText?.Trim();
        if (!string.IsNullOrEmpty(searchText))
            query = query.Where(article => article.Sku.Contains(searchText) || article.Gtin.Contains(searchText) ||
                article.ArticleId.Contains(searchText) ||
                _productRepository.Table.Any(product => product.Id == article.ProductId && product.Name.Contains(searchText)));

        return await query.OrderByDescending(article => article.Id).ToPagedListAsync(pageIndex, pageSize);
    }

    /// <summary>
    /// Queues the failed and abandoned articles of an account again
    /// </summary>
    /// <param name="accountId">Account identifier</param>
    /// <returns>Number of queued articles</returns>
    public virtual async Task<int> RetryFailedArticlesAsync(int accountId)
    {
        var articles = await _articleRepository.Table
            .Where(article => article.AccountId == accountId &&
                (article.StatusId == (int)CdonArticleStatus.Error || article.StatusId == (int)CdonArticleStatus.Abandoned))
            .ToListAsync();

        foreach (var article in articles)
        {
            article.Status = CdonArticleStatus.Pending;
            article.Attempts = 0;
            article.NextAttemptOnUtc = null;
            await UpdateArticleAsync(article);
        }

        return articles.Count;
    }

    /// <summary>
    /// Inserts an article
    /// </summary>
    /// <param name="article">Article</param>
    public virtual async Task InsertArticleAsync(CdonArticle article)
    {
        await _articleRepository.InsertAsync(article, false);
    }

    /// <summary>
    /// Updates an article
    /// </summary>
    /// <param name="article">Article</param>
    public virtual async Task UpdateArticleAsync(CdonArticle article)
    {
        article.UpdatedOnUtc = DateTime.UtcNow;
        await _articleRepository.UpdateAsync(article, false);
    }

    /// <summary>
    /// Deletes an article
    /// </summary>
    /// <param name="article">Article</param>
    public virtual async Task DeleteArticleAsync(CdonArticle article)
    {
        await _articleRepository.DeleteAsync(article, false);
    }

    #endregion

    #region Category map

    /// <summary>
    /// Gets the category maps of an account
    /// </summary>
    /// <param name="accountId">Account identifier</param>
    /// <returns>The maps by store category identifier</returns>
    public virtual async Task<IDictionary<int, CdonCategoryMap>> GetCategoryMapsAsync(int accountId)
    {
        return (await _categoryMapRepository.Table.Where(map => map.AccountId == accountId).ToListAsync())
            .GroupBy(map => map.CategoryId)
            .ToDictionary(group => group.Key, group => group.First());
    }

    /// <summary>
    /// Gets the CDON category a store category inherits: the map of its nearest mapped parent, else the account default
    /// </summary>
    /// <param name="account">CDON account</param>
    /// <param name="categoryId">Store category identifier</param>
    /// <returns>CDON category ID, its path, and the store category it comes from (0 for the account default)</returns>
    public virtual async Task<(string CdonCategoryId, string CdonCategoryPath, int InheritedFrom)> GetInheritedCategoryAsync(CdonAccount account, int categoryId)
    {
        var (map, fromCategoryId) = await FindMappedParentAsync(await GetCategoryMapsAsync(account.Id), categoryId);

        return map != null
            ? (map.CdonCategoryId, map.CdonCategoryPath, fromCategoryId)
            : (account.DefaultCategoryId, null, 0);
    }

    /// <summary>
    /// Gets the CDON category of a product: the article's own override, else the map of the product's categories,
    /// else the map of their parent categories, else the account default
    /// </summary>
    /// <param name="account">CDON account</param>
    /// <param name="productId">Product identifier</param>
    /// <param name="article">Article</param>
    /// <returns>CDON category ID</returns>
    public virtual async Task<string> GetEffectiveCategoryAsync(CdonAccount account, int productId, CdonArticle article)
    {
        if (article?.CategoryOverride == true && !string.IsNullOrWhiteSpace(article.CdonCategoryId))
            return article.CdonCategoryId;

        var categoryIds = await _productCategoryRepository.Table
            .Where(mapping => mapping.ProductId == productId)
            .OrderBy(mapping => mapping.DisplayOrder)
            .ThenBy(mapping => mapping.Id)
            .Select(mapping => mapping.CategoryId)
            .ToListAsync();
        var maps = await GetCategoryMapsAsync(account.Id);

        foreach (var categoryId in categoryIds)
        {
            if (maps.TryGetValue(categoryId, out var map))
                return map.CdonCategoryId;
        }

        foreach (var categoryId in categoryIds)
        {
            var (map, _) = await FindMappedParentAsync(maps, categoryId);
            if (map != null)
                return map.CdonCategoryId;
        }

        return account.DefaultCategoryId;
    }

    /// <summary>
    /// Saves the CDON category of a store category; an empty CDON category ID removes the map
    /// </summary>
    /// <param name="accountId">Account identifier</param>
    /// <param name="categoryId">Store category identifier</param>
    /// <param name="cdonCategoryId">CDON category ID</param>
    /// <param name="cdonCategoryPath">CDON category path</param>
    public virtual async Task SaveCategoryMapAsync(int accountId, int categoryId, string cdonCategoryId, string cdonCategoryPath)
    {
        cdonCategoryId = cdonCategoryId?.Trim();
        var map = await _categoryMapRepository.Table
            .Where(item => item.AccountId == accountId && item.CategoryId == categoryId)
            .FirstOrDefaultAsync();

        if (string.IsNullOrEmpty(cdonCategoryId))
        {
            if (map != null)
                await _categoryMapRepository.DeleteAsync(map, false);

            return;
        }

        var path = cdonCategoryPath?.Trim();
        if (map == null)
        {
            await _categoryMapRepository.InsertAsync(new CdonCategoryMap
            {
                AccountId = accountId,
                CategoryId = categoryId,
                CdonCategoryId = cdonCategoryId,
                CdonCategoryPath = path
            }, false);

            return;
        }

        map.CdonCategoryId = cdonCategoryId;
        map.CdonCategoryPath = path;
        await _categoryMapRepository.UpdateAsync(map, false);
    }

    #endregion
}
