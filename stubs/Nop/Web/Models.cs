// Stand-in for nopCommerce's base MVC models and grid helpers (nopCommerce is not available here).
using Newtonsoft.Json;
using Nop.Core;

namespace Nop.Web.Framework.Models
{
    /// <summary>Base model of the admin pages.</summary>
    public record BaseNopModel;

    /// <summary>Model of an entity with an identifier.</summary>
    public record BaseNopEntityModel : BaseNopModel
    {
        public virtual int Id { get; set; }
    }

    /// <summary>DataTables request (draw/start/length) with the page it asks for.</summary>
    public record BaseSearchModel : BaseNopModel
    {
        public const int DefaultGridPageSize = 15;
        public const int PopupGridPageSize = 10;

        public string Draw { get; set; }
        public int Start { get; set; }
        public int Length { get; set; } = DefaultGridPageSize;

        public int Page => Length > 0 ? Start / Length + 1 : 1;
        public int PageSize => Length > 0 ? Length : DefaultGridPageSize;

        public void SetGridPageSize() => SetGridPageSize(DefaultGridPageSize);
        public void SetPopupGridPageSize() => SetGridPageSize(PopupGridPageSize);

        public void SetGridPageSize(int pageSize)
        {
            Start = 0;
            Length = pageSize;
        }
    }

    /// <summary>DataTables answer: the rows of one page and the total count.</summary>
    public record BasePagedListModel<T> : BaseNopModel where T : BaseNopModel
    {
        public IEnumerable<T> Data { get; set; }

        [JsonProperty("draw")]
        public string Draw { get; set; }

        [JsonProperty("recordsFiltered")]
        public int RecordsFiltered { get; set; }

        [JsonProperty("recordsTotal")]
        public int RecordsTotal { get; set; }
    }
}

namespace Nop.Web.Framework.Models.Extensions
{
    public static class ModelExtensions
    {
        /// <summary>Cuts the page the search model asks for out of a list.</summary>
        public static IPagedList<T> ToPagedList<T>(this IList<T> list, BaseSearchModel searchModel) =>
            new PagedList<T>(list, searchModel.Page - 1, searchModel.PageSize);

        public static TListModel PrepareToGrid<TListModel, TModel, TObject>(this TListModel listModel,
            BaseSearchModel searchModel, IPagedList<TObject> objectList, Func<IEnumerable<TModel>> dataFillFunction)
            where TListModel : BasePagedListModel<TModel> where TModel : BaseNopModel
        {
            listModel.Data = dataFillFunction().ToList();
            listModel.Draw = searchModel?.Draw;
            listModel.RecordsTotal = objectList?.TotalCount ?? 0;
            listModel.RecordsFiltered = objectList?.TotalCount ?? 0;
            return listModel;
        }

        public static async Task<TListModel> PrepareToGridAsync<TListModel, TModel, TObject>(this TListModel listModel,
            BaseSearchModel searchModel, IPagedList<TObject> objectList, Func<IAsyncEnumerable<TModel>> dataFillFunction)
            where TListModel : BasePagedListModel<TModel> where TModel : BaseNopModel
        {
            var data = new List<TModel>();
            await foreach (var item in dataFillFunction())
                data.Add(item);

            return listModel.PrepareToGrid(searchModel, objectList, () => data);
        }
    }
}

namespace System.Linq
{
    public static class NopAsyncEnumerableExtensions
    {
        /// <summary>Projects each element with an asynchronous selector, in order.</summary>
        public static async IAsyncEnumerable<TResult> SelectAwait<TSource, TResult>(this IEnumerable<TSource> source,
            Func<TSource, ValueTask<TResult>> selector)
        {
            foreach (var item in source)
                yield return await selector(item);
        }
    }
}
