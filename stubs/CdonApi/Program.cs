// Stand-in for CDON's merchant API and the maker's licence server (neither is available here).
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

CdonApi.CdonApiApp.Build(args).Run();

namespace CdonApi
{
    /// <summary>Builds the stand-in web app (default http://localhost:5089; override with --urls).</summary>
    public static class CdonApiApp
    {
        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
            if (string.IsNullOrEmpty(builder.Configuration["urls"]))
                builder.WebHost.UseUrls("http://localhost:5089");
            builder.Services.AddSingleton(new CdonData(builder.Configuration));

            var app = builder.Build();

            //the licence server always refuses: no licence can be had here
            app.MapPost("/license/check", () => Results.Json(new
            {
                valid = false,
                status = "refused",
                message = "The licence server stand-in refuses every licence check."
            }, statusCode: StatusCodes.Status403Forbidden));

            app.Map("{**path}", (HttpContext context, CdonData data) => new CdonHandler(context, data).HandleAsync());

            return app;
        }

        /// <summary>The address the started app listens on.</summary>
        public static string GetAddress(WebApplication app)
        {
            return app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
        }
    }
}
