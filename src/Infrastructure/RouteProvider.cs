using Microsoft.AspNetCore.Routing;
using Nop.Web.Framework.Mvc.Routing;

namespace MelveVo.Plugin.Marketplace.Cdon.Infrastructure;

public class RouteProvider : IRouteProvider
{
    /// <summary>
    /// Register routes
    /// </summary>
    /// <param name="endpointRouteBuilder">Route builder</param>
    public void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder)
    {
        endpointRouteBuilder.MapControllerRoute(CdonDefaults.ConfigurationRouteName,
            "Plugins/Cdon/Configure",
            new { controller = "CdonConfiguration", action = "Configure", area = "Admin" });
    }

    /// <summary>
    /// Gets a priority on route registering
    /// </summary>
    public int Priority => 0;
}
