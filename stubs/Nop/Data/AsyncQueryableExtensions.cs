// Stand-in for nopCommerce's asynchronous IQueryable extensions (nopCommerce is not available here).
using System.Linq.Expressions;
using Nop.Core;
using L2 = LinqToDB.Async.AsyncExtensions;

namespace System.Linq;

public static class AsyncIQueryableExtensions
{
    public static Task<List<T>> ToListAsync<T>(this IQueryable<T> source) => L2.ToListAsync(source);

    public static Task<T> FirstOrDefaultAsync<T>(this IQueryable<T> source) => L2.FirstOrDefaultAsync(source);

    public static Task<T> FirstOrDefaultAsync<T>(this IQueryable<T> source, Expression<Func<T, bool>> predicate) =>
        L2.FirstOrDefaultAsync(source, predicate);

    public static Task<bool> AnyAsync<T>(this IQueryable<T> source, Expression<Func<T, bool>> predicate) => L2.AnyAsync(source, predicate);

    public static Task<int> CountAsync<T>(this IQueryable<T> source) => L2.CountAsync(source);

    /// <summary>Reads page <paramref name="pageIndex"/> (0-based) of the query and the total row count.</summary>
    public static async Task<IPagedList<T>> ToPagedListAsync<T>(this IQueryable<T> source, int pageIndex, int pageSize)
    {
        pageSize = Math.Max(pageSize, 1);
        pageIndex = Math.Max(pageIndex, 0);
        // nopCommerce's ToPagedListAsync also takes getOnlyTotalCount to skip reading the page.
        // This stub always runs both the count and the page query.
        var count = await source.CountAsync();
        var page = await source.Skip(pageIndex * pageSize).Take(pageSize).ToListAsync();
        return new PagedList<T>(page, pageIndex, pageSize, count);
    }
}
