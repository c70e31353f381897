// Stand-in for nopCommerce's start-up plumbing: plug-in start-up contract and the host builder (nopCommerce is not available here).
using System.Reflection;
using FluentMigrator;
using LinqToDB;
using LinqToDB.Data;
using LinqToDB.DataProvider.SQLite;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Events;
using Nop.Data;
using Nop.Data.Extensions;
using Nop.Data.Mapping;
using Nop.Data.Migrations;
using Nop.Services.Configuration;
using Nop.Services.Events;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Web.Framework.Mvc.Routing;

namespace Nop.Core.Infrastructure;

public interface INopStartup
{
    void ConfigureServices(IServiceCollection services, IConfiguration configuration);
    void Configure(IApplicationBuilder application);
    int Order { get; }
}

/// <summary>Builds the stand-in host: data over SQLite, host services, settings and the plug-ins' parts.</summary>
public static class NopHost
{
    private static readonly string[] _serviceSuffixes = ["Service", "Helper", "Manager", "Context", "Formatter", "Parser", "Factory", "Logger", "Publisher", "Runner"];

    private static Assembly NopAssembly => typeof(NopHost).Assembly;

    private static IEnumerable<Type> ConcreteTypes(IEnumerable<Assembly> assemblies) =>
        assemblies.Distinct().SelectMany(a => a.GetTypes()).Where(t => t.IsClass && !t.IsAbstract && !t.IsGenericTypeDefinition);

    private static IEnumerable<Type> EntityTypes(params Assembly[] assemblies) =>
        ConcreteTypes(assemblies).Where(t => typeof(BaseEntity).IsAssignableFrom(t));

    private static IEnumerable<INopStartup> Startups(Assembly[] pluginAssemblies) =>
        ConcreteTypes(pluginAssemblies).Where(t => typeof(INopStartup).IsAssignableFrom(t))
            .Select(t => (INopStartup)Activator.CreateInstance(t)).OrderBy(s => s.Order);

    /// <summary>
    /// Registers the data layer (IRepository&lt;&gt; over one linq2db connection per scope), the static cache, the event publisher,
    /// every Nop service by convention (scoped), every ISettings type (loaded through ISettingService), the plug-ins'
    /// consumers, schedule tasks, route providers and plug-in classes, then runs the plug-ins' INopStartup.ConfigureServices.
    /// </summary>
    public static IServiceCollection AddNopHost(this IServiceCollection services, IConfiguration configuration,
        string sqliteConnectionString, params Assembly[] pluginAssemblies)
    {
        var assemblies = pluginAssemblies.Prepend(NopAssembly).Distinct().ToArray();
        foreach (var assembly in pluginAssemblies)
            NameCompatibilityManager.Register(assembly);
        NopMappingSchema.Map(EntityTypes(assemblies));

        var dataOptions = new DataOptions().UseSQLite(sqliteConnectionString, SQLiteProvider.Microsoft).UseMappingSchema(NopMappingSchema.MappingSchema);
        services.AddSingleton(new NopDataSettings { ConnectionString = sqliteConnectionString });
        services.AddScoped(_ => new DataConnection(dataOptions));
        services.AddScoped(typeof(IRepository<>), typeof(EntityRepository<>));
        services.AddSingleton<IStaticCacheManager, MemoryStaticCacheManager>();
        services.AddSingleton<IMigrationManager, MigrationManager>();
        services.AddSingleton<IScheduleTaskRunner, ScheduleTaskRunner>();
        services.AddScoped<IEventPublisher, EventPublisher>();
        services.AddHttpContextAccessor();

        foreach (var type in ConcreteTypes([NopAssembly]).Where(t => t.Namespace?.StartsWith("Nop.") == true))
            foreach (var service in type.GetInterfaces().Where(i => !i.IsGenericType && i.Namespace?.StartsWith("Nop.") == true && _serviceSuffixes.Any(i.Name.EndsWith)))
                services.TryAdd(ServiceDescriptor.Scoped(service, type));

        foreach (var type in ConcreteTypes(assemblies))
        {
            // Each settings class is loaded with no store id here, unlike nopCommerce, which loads
            // it for the current store's id, so store-specific setting values are not picked up by
            // this host.
            if (typeof(ISettings).IsAssignableFrom(type))
                services.AddScoped(type, sp => sp.GetRequiredService<ISettingService>().LoadSettingAsync(type).GetAwaiter().GetResult());
            foreach (var consumer in type.GetInterfaces().Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IConsumer<>)))
                services.AddScoped(consumer, type);
            if (typeof(IScheduleTask).IsAssignableFrom(type))
                services.AddScoped(type);
            if (typeof(IRouteProvider).IsAssignableFrom(type))
                services.AddSingleton(typeof(IRouteProvider), type);
            if (typeof(IPlugin).IsAssignableFrom(type))
            {
                services.AddScoped(type);
                services.AddScoped(sp => (IPlugin)sp.GetRequiredService(type));
            }
        }

        foreach (var startup in Startups(pluginAssemblies))
            startup.ConfigureServices(services, configuration);

        return services;
    }

    /// <summary>Runs the plug-ins' INopStartup.Configure.</summary>
    public static IApplicationBuilder UseNopStartups(this IApplicationBuilder application, params Assembly[] pluginAssemblies)
    {
        foreach (var startup in Startups(pluginAssemblies))
            startup.Configure(application);
        return application;
    }

    /// <summary>Creates the missing host tables (one per entity class of the Nop assembly).</summary>
    public static Task InitializeDatabaseAsync(IServiceProvider serviceProvider)
    {
        serviceProvider.GetRequiredService<IMigrationManager>().ApplyUpMigration(new HostTablesMigration(EntityTypes(NopAssembly).ToList()));
        return Task.CompletedTask;
    }

    /// <summary>Runs the plug-in assembly's installation migrations, then the plug-in's own install.</summary>
    public static async Task InstallPluginAsync(IServiceProvider serviceProvider, IPlugin plugin)
    {
        serviceProvider.GetRequiredService<IMigrationManager>().ApplyUpMigrations(plugin.GetType().Assembly, MigrationProcessType.Installation);
        await plugin.InstallAsync();
    }

    /// <summary>Runs the plug-in's own uninstall, then reverts the plug-in assembly's migrations.</summary>
    public static async Task UninstallPluginAsync(IServiceProvider serviceProvider, IPlugin plugin)
    {
        await plugin.UninstallAsync();
        serviceProvider.GetRequiredService<IMigrationManager>().ApplyDownMigrations(plugin.GetType().Assembly);
    }

    private class HostTablesMigration(IList<Type> entityTypes) : Migration
    {
        public override void Up()
        {
            foreach (var type in entityTypes.Where(t => !Schema.Table(NameCompatibilityManager.GetTableName(t)).Exists()))
                Create.TableFor(type);
        }

        public override void Down()
        {
        }
    }
}
