// Stand-in for nopCommerce's web host (nopCommerce is not available here): starts the store with the CDON plug-in installed.
using MelveVo.Plugin.Marketplace.Cdon;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Primitives;
using Nop.Core.Domain.Stores;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.ScheduleTasks;
using Nop.Web;
using Nop.Web.Framework.Infrastructure.Extensions;
using Nop.Web.Framework.Mvc.Routing;

var builder = WebApplication.CreateBuilder(args);
var pluginAssembly = typeof(CdonPlugin).Assembly;
var dataFolder = Directory.CreateDirectory(Path.Combine(builder.Environment.ContentRootPath, "App_Data")).FullName;

builder.Services.AddNopHost(builder.Configuration, $"Data Source={Path.Combine(dataFolder, "nop.sqlite")}", pluginAssembly);
builder.Services.AddControllersWithViews().AddApplicationPart(pluginAssembly).AddNopWeb()
    .AddRazorRuntimeCompilation(options => options.FileProviders.Add(new PluginFileProvider("/Plugins/Marketplace.Cdon/", AppContext.BaseDirectory)));
builder.Services.AddHostedService<ScheduleTaskHostedService>();

var app = builder.Build();

await using (var scope = app.Services.CreateAsyncScope())
{
    await NopHost.InitializeDatabaseAsync(scope.ServiceProvider);
    // Unlike nopCommerce, which shows its installation page on a fresh database, this seeds the
    // sample store and installs the plug-in automatically. It does so only when no store row
    // exists, so a database kept in App_Data is reused.
    if (!scope.ServiceProvider.GetRequiredService<IRepository<Store>>().Table.Any())
    {
        await SampleData.SeedAsync(scope.ServiceProvider, app.Configuration["Store:Url"]);
        await NopHost.InstallPluginAsync(scope.ServiceProvider, scope.ServiceProvider.GetRequiredService<CdonPlugin>());
        await SampleData.SeedImportedOrdersAsync(scope.ServiceProvider);
    }
}

app.UseRouting();
app.UseNopStartups(pluginAssembly);
foreach (var routeProvider in app.Services.GetServices<IRouteProvider>().OrderByDescending(provider => provider.Priority))
    routeProvider.RegisterRoutes(app);
app.MapControllerRoute("areas", "{area:exists}/{controller}/{action=Index}/{id?}");
app.MapGet("/", () => Results.Redirect("/Admin"));
// Any /images/ request gets a generated 600 by 600 SVG showing the requested name, not a stored
// picture file.
app.MapGet("/images/{name}", (string name) => Results.Text(
    $"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"600\" height=\"600\"><rect width=\"600\" height=\"600\" fill=\"#4a7\"/><text x=\"40\" y=\"320\" font-size=\"40\" fill=\"#fff\">{System.Net.WebUtility.HtmlEncode(name)}</text></svg>",
    "image/svg+xml"));

app.Run();

namespace Nop.Web
{
    /// <summary>Shows the plug-in's files (views, plugin.json) under the plug-in folder path, as the host's Plugins folder does.</summary>
    public class PluginFileProvider(string folder, string root) : IFileProvider
    {
        private readonly PhysicalFileProvider _files = new(root);

        private string Map(string path) =>
            ("/" + path.TrimStart('/')).StartsWith(folder, StringComparison.OrdinalIgnoreCase) ? ("/" + path.TrimStart('/'))[(folder.Length - 1)..] : null;

        public IFileInfo GetFileInfo(string subpath) => Map(subpath) is { } path ? _files.GetFileInfo(path) : new NotFoundFileInfo(subpath);

        public IDirectoryContents GetDirectoryContents(string subpath) =>
            Map(subpath + "/") is { } path ? _files.GetDirectoryContents(path) : NotFoundDirectoryContents.Singleton;

        public IChangeToken Watch(string filter) => Map(filter) is { } path ? _files.Watch(path) : NullChangeToken.Singleton;
    }

    /// <summary>Runs the due schedule tasks in the background, as the host's task thread does.</summary>
    public class ScheduleTaskHostedService(IScheduleTaskRunner runner, IConfiguration configuration, ILogger<ScheduleTaskHostedService> logger) : BackgroundService
    {
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(configuration.GetValue("ScheduleTasks:CheckSeconds", 30)));
            while (await timer.WaitForNextTickAsync(stoppingToken))
            {
                try
                {
                    await runner.RunDueTasksAsync();
                }
                catch (Exception exception)
                {
                    logger.LogError(exception, "Running the schedule tasks failed");
                }
            }
        }
    }
}
