using MelveVo.Plugin.Marketplace.Cdon.Data;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Data.Migrations;
using Xunit;

//the plug-in's run locks are process-wide, so test classes must not run jobs at the same time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelveVo.Plugin.Marketplace.Cdon.Tests;

/// <summary>
/// The stand-in host over a fresh SQLite database file (one per test class): host tables, then the plug-in's SchemaMigration.
/// </summary>
public sealed class TestHost : IDisposable
{
    private readonly ServiceProvider _provider;
    private readonly IServiceScope _scope;

    public TestHost() : this(null)
    {
    }

    /// <summary>A host with the given host settings (e.g. the addresses of the CDON and licence server stand-ins).</summary>
    internal TestHost(IDictionary<string, string> settings)
    {
        DatabaseFile = Path.Combine(Path.GetTempPath(), $"cdon-tests-{Guid.NewGuid():N}.db");
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(settings).Build();
        var services = new ServiceCollection().AddLogging().AddSingleton<IConfiguration>(configuration);
        services.AddNopHost(configuration, $"Data Source={DatabaseFile};Pooling=False", typeof(SchemaMigration).Assembly);
        _provider = services.BuildServiceProvider();
        NopHost.InitializeDatabaseAsync(_provider).GetAwaiter().GetResult();
        _provider.GetRequiredService<IMigrationManager>().ApplyUpMigrations(typeof(SchemaMigration).Assembly, MigrationProcessType.Installation);
        _scope = _provider.CreateScope();
    }

    public string DatabaseFile { get; }

    /// <summary>A service of the host's one test scope.</summary>
    public T Get<T>() => _scope.ServiceProvider.GetRequiredService<T>();

    /// <summary>Inserts the entities through their repository and returns them (with their new IDs).</summary>
    public async Task<T[]> InsertAsync<T>(params T[] entities) where T : BaseEntity
    {
        foreach (var entity in entities)
            await Get<IRepository<T>>().InsertAsync(entity, false);

        return entities;
    }

    public void Dispose()
    {
        _scope.Dispose();
        _provider.Dispose();
        File.Delete(DatabaseFile);
    }
}
