// Stand-in for nopCommerce's MVC attributes, filters and route provider contract (nopCommerce is not available here).
using System.ComponentModel;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.ActionConstraints;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.ModelBinding.Binders;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Nop.Services.Localization;
using Nop.Services.Security;

namespace Nop.Web.Framework
{
    /// <summary>Area names.</summary>
    public static class AreaNames
    {
        public const string ADMIN = "Admin";
    }

    internal static class NopServices
    {
        /// <summary>Resolves a service from the current request's container (null outside a request).</summary>
        public static T Resolve<T>() where T : class =>
            new HttpContextAccessor().HttpContext?.RequestServices.GetService<T>();
    }
}

namespace Nop.Web.Framework.Mvc
{
    /// <summary>Keeps the string model binder from trimming the property.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class NoTrimAttribute : Attribute;

    /// <summary>Binds strings trimmed unless the property has <see cref="NoTrimAttribute"/>.</summary>
    public class TrimmingStringBinderProvider : IModelBinderProvider
    {
        public IModelBinder GetBinder(ModelBinderProviderContext context)
        {
            if (context.Metadata.ModelType != typeof(string) || context.Metadata is not Microsoft.AspNetCore.Mvc.ModelBinding.Metadata.DefaultModelMetadata metadata
                || metadata.Attributes.PropertyAttributes?.OfType<NoTrimAttribute>().Any() == true)
                return null;

            return new TrimmingStringBinder(new SimpleTypeModelBinder(typeof(string), context.Services.GetRequiredService<Microsoft.Extensions.Logging.ILoggerFactory>()));
        }

        private class TrimmingStringBinder(IModelBinder inner) : IModelBinder
        {
            public async Task BindModelAsync(ModelBindingContext bindingContext)
            {
                await inner.BindModelAsync(bindingContext);
                if (bindingContext.Result.IsModelSet && bindingContext.Result.Model is string value)
                    bindingContext.Result = ModelBindingResult.Success(value.Trim());
            }
        }
    }
}

namespace Nop.Web.Framework.Mvc.ModelBinding
{
    /// <summary>Display name read from a locale resource.</summary>
    public sealed class NopResourceDisplayNameAttribute(string resourceKey) : DisplayNameAttribute(resourceKey)
    {
        public string ResourceKey { get; } = resourceKey;

        public override string DisplayName =>
            NopServices.Resolve<ILocalizationService>()?.GetResourceAsync(ResourceKey).GetAwaiter().GetResult() ?? ResourceKey;
    }
}

namespace Nop.Web.Framework.Mvc.Filters
{
    /// <summary>Lets the action run only when the current user has one of the permissions.</summary>
    public sealed class CheckPermissionAttribute : TypeFilterAttribute
    {
        public CheckPermissionAttribute(params string[] permissions) : base(typeof(CheckPermissionFilter))
        {
            Arguments = [permissions];
        }

        private class CheckPermissionFilter(string[] permissions, IPermissionService permissionService) : IAsyncAuthorizationFilter
        {
            public async Task OnAuthorizationAsync(AuthorizationFilterContext context)
            {
                foreach (var permission in permissions)
                    if (await permissionService.AuthorizeAsync(permission))
                        return;

                context.Result = new StatusCodeResult(StatusCodes.Status403Forbidden);
            }
        }
    }
}

namespace Nop.Web.Framework.Mvc.Routing
{
    /// <summary>Registers a plug-in's routes.</summary>
    public interface IRouteProvider
    {
        void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder);

        int Priority { get; }
    }
}

namespace Nop.Web.Framework.Controllers
{
    /// <summary>Selects the action only when the posted form holds one of the named buttons.</summary>
    public sealed class FormValueRequiredAttribute(params string[] submitButtonNames) : ActionMethodSelectorAttribute
    {
        public override bool IsValidForRequest(RouteContext routeContext, ActionDescriptor action)
        {
            var request = routeContext.HttpContext.Request;
            return request.HasFormContentType && submitButtonNames.Any(name => request.Form.ContainsKey(name));
        }
    }

    /// <summary>Passes to a bool action parameter whether the posted form holds the named key.</summary>
    public sealed class ParameterBasedOnFormNameAttribute(string formKeyName, string actionParameterName) : ActionFilterAttribute
    {
        public override void OnActionExecuting(ActionExecutingContext context)
        {
            var request = context.HttpContext.Request;
            context.ActionArguments[actionParameterName] = request.HasFormContentType && request.Form.ContainsKey(formKeyName);
        }
    }

    /// <summary>Base controller: JSON through Newtonsoft with the property names as written.</summary>
    public abstract class BaseController : Controller
    {
        public static readonly Newtonsoft.Json.JsonSerializerSettings JsonSettings =
            new() { ContractResolver = new Newtonsoft.Json.Serialization.DefaultContractResolver() };

        public override JsonResult Json(object data) => new(data, JsonSettings);
    }
}
