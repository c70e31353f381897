// Stand-in for nopCommerce's admin area: base controller, shared models and the base model factory (nopCommerce is not available here).
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Services.Catalog;
using Nop.Core.Events;
using Nop.Services.Localization;
using Nop.Web.Areas.Admin.Models.Common;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Models;

namespace Nop.Web.Areas.Admin.Controllers
{
    /// <summary>Base controller of the admin area.</summary>
    [Area(AreaNames.ADMIN)]
    public abstract class BaseAdminController : BaseController;
}

namespace Nop.Web.Areas.Admin.Models.Catalog
{
    /// <summary>Category edit model (the widget data of the category details zone).</summary>
    public record CategoryModel : BaseNopEntityModel;
}

namespace Nop.Web.Areas.Admin.Models.Orders
{
    /// <summary>Order edit model (the widget data of the order details zone).</summary>
    public record OrderModel : BaseNopEntityModel;
}

namespace Nop.Web.Areas.Admin.Models.Common
{
    public enum SystemWarningLevel
    {
        CopyrightRemovalKey
    }

    /// <summary>A warning shown on the admin dashboard.</summary>
    public record SystemWarningModel : BaseNopModel
    {
        public SystemWarningLevel Level { get; set; }
        public string Text { get; set; }
        public bool DontEncode { get; set; }
    }

    /// <summary>Published while the dashboard warnings are gathered, so that plug-ins can add theirs.</summary>
    public class SystemWarningCreatedEvent
    {
        public IList<SystemWarningModel> SystemWarnings { get; } = new List<SystemWarningModel>();
    }
}

namespace Nop.Web.Areas.Admin.Factories
{
    /// <summary>Prepares the select lists shared by admin pages.</summary>
    public interface IBaseAdminModelFactory
    {
        Task PrepareCategoriesAsync(IList<SelectListItem> items, bool withSpecialDefaultItem = true, string defaultItemText = null);
    }

    public class BaseAdminModelFactory(ICategoryService categoryService, ILocalizationService localizationService) : IBaseAdminModelFactory
    {
        /// <summary>Adds every category by its breadcrumb, after an "All" item with value 0 when asked.</summary>
        public virtual async Task PrepareCategoriesAsync(IList<SelectListItem> items, bool withSpecialDefaultItem = true, string defaultItemText = null)
        {
            ArgumentNullException.ThrowIfNull(items);

            if (withSpecialDefaultItem)
                items.Add(new SelectListItem(defaultItemText ?? await localizationService.GetResourceAsync("Admin.Common.All"), "0"));

            var categories = await categoryService.GetAllCategoriesAsync(0, true);
            foreach (var category in categories)
                items.Add(new SelectListItem(await categoryService.GetFormattedBreadCrumbAsync(category, categories), category.Id.ToString()));
        }
    }

    /// <summary>Prepares the dashboard's common models.</summary>
    public interface ICommonModelFactory
    {
        Task<IList<SystemWarningModel>> PrepareSystemWarningModelsAsync();
    }

    public class CommonModelFactory(IEventPublisher eventPublisher) : ICommonModelFactory
    {
        /// <summary>Gathers the warnings the consumers of <see cref="SystemWarningCreatedEvent"/> add.</summary>
        public virtual async Task<IList<SystemWarningModel>> PrepareSystemWarningModelsAsync()
        {
            var warningEvent = new SystemWarningCreatedEvent();
            await eventPublisher.PublishAsync(warningEvent);

            return warningEvent.SystemWarnings;
        }
    }
}
