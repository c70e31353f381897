// Stand-in for nopCommerce's web framework: components, validators, menu, widget zones and service set-up (nopCommerce is not available here).
using FluentValidation;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Events;
using Nop.Services.Security;
using Nop.Web.Framework.Events;
using Nop.Web.Framework.Menu;

namespace Nop.Web.Framework.Components
{
    /// <summary>Base view component.</summary>
    public abstract class NopViewComponent : ViewComponent;
}

namespace Nop.Web.Framework.Validators
{
    /// <summary>Base model validator.</summary>
    public abstract class BaseNopValidator<TModel> : AbstractValidator<TModel> where TModel : class;

    public static class ValidatorExtensions
    {
        /// <summary>Sets the message from a locale resource being read.</summary>
        public static IRuleBuilderOptions<T, TProperty> WithMessageAwait<T, TProperty>(this IRuleBuilderOptions<T, TProperty> rule,
            Task<string> message) => rule.WithMessage(_ => message.GetAwaiter().GetResult());

        public static IRuleBuilderOptions<T, string> IsEmailAddress<T>(this IRuleBuilder<T, string> ruleBuilder) =>
            ruleBuilder.EmailAddress();
    }
}

namespace Nop.Web.Framework.Menu
{
    /// <summary>Item of the admin menu.</summary>
    public class AdminMenuItem
    {
        public string SystemName { get; set; }
        public string Title { get; set; }
        public string Url { get; set; }
        public string IconClass { get; set; }
        public bool Visible { get; set; } = true;
        public IList<string> PermissionNames { get; set; } = new List<string>();
        public IList<AdminMenuItem> ChildNodes { get; set; } = new List<AdminMenuItem>();

        /// <summary>Finds this item or a descendant by its system name.</summary>
        public AdminMenuItem GetItemBySystemName(string systemName) =>
            SystemName == systemName ? this : ChildNodes.Select(node => node.GetItemBySystemName(systemName)).FirstOrDefault(node => node != null);

        /// <summary>Inserts a child after the child with the given system name.</summary>
        public void InsertAfter(string systemName, AdminMenuItem item)
        {
            var index = ChildNodes.ToList().FindIndex(node => node.SystemName == systemName);
            ChildNodes.Insert(index + 1, item);
        }
    }

    /// <summary>Builds the admin menu.</summary>
    public interface IAdminMenu
    {
        Task<AdminMenuItem> GetRootNodeAsync();
    }

    /// <summary>The host's base menu, extended by the consumers of <see cref="AdminMenuCreatedEvent"/> and cut to the permitted items.</summary>
    public class AdminMenu(IEventPublisher eventPublisher, IPermissionService permissionService) : IAdminMenu
    {
        public virtual async Task<AdminMenuItem> GetRootNodeAsync()
        {
            var root = new AdminMenuItem { SystemName = "Home", Title = "Home", Url = "/Admin" };
            root.ChildNodes.Add(new AdminMenuItem
            {
                SystemName = "Catalog", Title = "Catalog", IconClass = "fa-book",
                ChildNodes = { new AdminMenuItem { SystemName = "Products", Title = "Products", Url = "/Admin/Product/List" },
                    new AdminMenuItem { SystemName = "Categories", Title = "Categories", Url = "/Admin/Category/List" } }
            });
            root.ChildNodes.Add(new AdminMenuItem
            {
                SystemName = "Sales", Title = "Sales", IconClass = "fa-shopping-cart",
                ChildNodes = { new AdminMenuItem { SystemName = "Orders", Title = "Orders", Url = "/Admin/Order/List" } }
            });

            await eventPublisher.PublishAsync(new AdminMenuCreatedEvent(this, root));
            await RemoveForbiddenAsync(root);

            return root;
        }

        protected virtual async Task RemoveForbiddenAsync(AdminMenuItem item)
        {
            foreach (var node in item.ChildNodes.ToList())
            {
                var allowed = !node.PermissionNames.Any();
                foreach (var permission in node.PermissionNames)
                    allowed |= await permissionService.AuthorizeAsync(permission);

                if (allowed)
                    await RemoveForbiddenAsync(node);
                else
                    item.ChildNodes.Remove(node);
            }
        }
    }
}

namespace Nop.Web.Framework.Events
{
    /// <summary>Published when the admin menu has been built, so that plug-ins can add items.</summary>
    public class AdminMenuCreatedEvent(IAdminMenu adminMenu, AdminMenuItem rootMenuItem)
    {
        public IAdminMenu AdminMenu { get; } = adminMenu;

        public AdminMenuItem RootMenuItem { get; } = rootMenuItem;
    }
}

namespace Nop.Web.Framework.Infrastructure
{
    /// <summary>Widget zones of the admin area.</summary>
    public static class AdminWidgetZones
    {
        public const string CategoryDetailsBlock = "admin_category_details_block";
        public const string OrderDetailsBlock = "admin_order_details_block";
    }
}

namespace Nop.Web.Framework.Infrastructure.Extensions
{
    public static class ServiceCollectionExtensions
    {
        public const string BaseAddressSetting = "CdonApi:BaseAddress";
        public const string DefaultBaseAddress = "http://localhost:5089/";

        /// <summary>
        /// Sends the typed client through the host's outgoing-call setting: its BaseAddress comes from
        /// the host setting <see cref="BaseAddressSetting"/> (default: the CDON stand-in on this machine),
        /// so relative request URLs go there.
        /// </summary>
        public static IHttpClientBuilder WithProxy(this IHttpClientBuilder httpClientBuilder) =>
            httpClientBuilder.ConfigureHttpClient((services, client) =>
                client.BaseAddress = new Uri(services.GetService<IConfiguration>()?[BaseAddressSetting] ?? DefaultBaseAddress));

        /// <summary>
        /// MVC set-up of the host's admin area: JSON through Newtonsoft with property names as written,
        /// trimmed string binding (see NoTrim), FluentValidation of bound models, the admin menu.
        /// </summary>
        public static IMvcBuilder AddNopWeb(this IMvcBuilder mvcBuilder)
        {
            mvcBuilder.Services.AddHttpContextAccessor();
            mvcBuilder.Services.AddScoped<IAdminMenu, AdminMenu>();
            mvcBuilder.AddNewtonsoftJson(options => options.SerializerSettings.ContractResolver = new Newtonsoft.Json.Serialization.DefaultContractResolver());
            mvcBuilder.AddMvcOptions(options =>
            {
                options.ModelBinderProviders.Insert(0, new Nop.Web.Framework.Mvc.TrimmingStringBinderProvider());
                options.Filters.Add<ValidateModelFilter>();
            });

            return mvcBuilder;
        }

        /// <summary>Validates each bound action argument with its registered FluentValidation validator.</summary>
        private class ValidateModelFilter : IAsyncActionFilter
        {
            public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
            {
                foreach (var argument in context.ActionArguments.Values.Where(value => value != null))
                {
                    if (context.HttpContext.RequestServices.GetService(typeof(IValidator<>).MakeGenericType(argument.GetType())) is not IValidator validator)
                        continue;

                    var result = await validator.ValidateAsync(new ValidationContext<object>(argument));
                    foreach (var error in result.Errors)
                        context.ModelState.AddModelError(error.PropertyName, error.ErrorMessage);
                }

                await next();
            }
        }
    }
}
