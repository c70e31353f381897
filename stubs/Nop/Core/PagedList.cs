// Stand-in for nopCommerce's paged list (nopCommerce is not available here).
namespace Nop.Core;

public interface IPagedList<T> : IList<T>
{
    int TotalCount { get; }
}

public class PagedList<T> : List<T>, IPagedList<T>
{
    /// <summary>Takes page <paramref name="pageIndex"/> (0-based) out of <paramref name="source"/>; with <paramref name="totalCount"/> the source is that page already.</summary>
    public PagedList(IList<T> source, int pageIndex, int pageSize, int? totalCount = null)
    {
        pageSize = Math.Max(pageSize, 1);
        pageIndex = Math.Max(pageIndex, 0);
        TotalCount = totalCount ?? source.Count;
        AddRange(totalCount.HasValue ? source : source.Skip(pageIndex * pageSize).Take(pageSize));
    }

    public int TotalCount { get; }
}
