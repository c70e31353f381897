// Stand-in for nopCommerce's FluentMigrator plumbing (table builder, migration attribute, migration manager) (nopCommerce is not available here).
using System.Globalization;
using System.Reflection;
using FluentMigrator;
using FluentMigrator.Builders.Create;
using FluentMigrator.Builders.Create.Table;
using FluentMigrator.Infrastructure;
using FluentMigrator.Runner;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Data.Mapping;
using Nop.Data.Migrations;

namespace Nop.Data.Extensions
{
    public static class FluentMigratorExtensions
    {
        /// <summary>Creates the entity's table: its name from <see cref="NameCompatibilityManager"/>, a column per column property, Id as identity key.</summary>
        public static void TableFor<TEntity>(this ICreateExpressionRoot create) where TEntity : BaseEntity =>
            create.TableFor(typeof(TEntity));

        /// <summary>
        /// nopCommerce's TableFor also applies the entity's IEntityBuilder mapping, which adds
        /// foreign keys and column overrides; this stub builds the columns from property types
        /// alone, so it creates no foreign keys and no per-column lengths.
        /// </summary>
        public static void TableFor(this ICreateExpressionRoot create, Type type)
        {
            var table = create.Table(NameCompatibilityManager.GetTableName(type));
            foreach (var property in NopMappingSchema.GetColumnProperties(type))
            {
                var column = table.WithColumn(NameCompatibilityManager.GetColumnName(type, property.Name));
                var clrType = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                ICreateTableColumnOptionOrWithColumnSyntax typed = clrType switch
                {
                    _ when clrType == typeof(int) => column.AsInt32(),
                    _ when clrType == typeof(long) => column.AsInt64(),
                    _ when clrType == typeof(short) => column.AsInt16(),
                    _ when clrType == typeof(byte) => column.AsByte(),
                    _ when clrType == typeof(bool) => column.AsBoolean(),
                    _ when clrType == typeof(decimal) => column.AsDecimal(18, 4),
                    _ when clrType == typeof(double) => column.AsDouble(),
                    _ when clrType == typeof(float) => column.AsFloat(),
                    _ when clrType == typeof(DateTime) => column.AsDateTime2(),
                    _ when clrType == typeof(DateTimeOffset) => column.AsDateTimeOffset(),
                    _ when clrType == typeof(Guid) => column.AsGuid(),
                    _ when clrType == typeof(byte[]) => column.AsBinary(int.MaxValue),
                    _ => column.AsString(int.MaxValue)
                };

                if (property.Name == nameof(BaseEntity.Id))
                    typed.PrimaryKey().Identity();
                else if (NopMappingSchema.IsNullable(property))
                    typed.Nullable();
                else
                    typed.NotNullable();
            }
        }
    }
}

namespace Nop.Data.Migrations
{
    public enum MigrationProcessType
    {
        NoMatter,
        Installation
    }

    /// <summary>A migration whose version is its date ("yyyy/MM/dd HH:mm:ss:fffffff") and which runs for one kind of process.</summary>
    public class NopMigrationAttribute : MigrationAttribute
    {
        public NopMigrationAttribute(string dateTime, string description, MigrationProcessType targetMigrationProcess = MigrationProcessType.NoMatter)
            : base(DateTime.ParseExact(dateTime, "yyyy/MM/dd HH:mm:ss:fffffff", CultureInfo.InvariantCulture).Ticks, description)
        {
            TargetMigrationProcess = targetMigrationProcess;
        }

        public MigrationProcessType TargetMigrationProcess { get; }
    }

    public interface IMigrationManager
    {
        void ApplyUpMigrations(Assembly assembly, MigrationProcessType processType = MigrationProcessType.Installation);
        void ApplyDownMigrations(Assembly assembly);
        void ApplyUpMigration(IMigration migration);
    }

    /// <summary>Runs migrations against the SQLite database with the FluentMigrator runner; applied versions are kept in its VersionInfo table.</summary>
    public class MigrationManager(NopDataSettings dataSettings) : IMigrationManager
    {
        protected virtual void Run(Assembly assembly, Action<MigrationRunner> action)
        {
            using var provider = new ServiceCollection()
                .AddFluentMigratorCore()
                .ConfigureRunner(rb => rb.AddSQLite().WithGlobalConnectionString(dataSettings.ConnectionString)
                    .ScanIn(assembly ?? typeof(MigrationManager).Assembly).For.Migrations())
                .BuildServiceProvider(false);
            using var scope = provider.CreateScope();
            action((MigrationRunner)scope.ServiceProvider.GetRequiredService<IMigrationRunner>());
        }

        protected static IEnumerable<IMigrationInfo> GetMigrations(MigrationRunner runner, Assembly assembly, MigrationProcessType processType) =>
            runner.MigrationLoader.LoadMigrations().Values
                .Where(info => info.Migration.GetType().Assembly == assembly &&
                    (processType == MigrationProcessType.NoMatter ||
                     info.Migration.GetType().GetCustomAttribute<NopMigrationAttribute>()?.TargetMigrationProcess is not { } target ||
                     target == MigrationProcessType.NoMatter || target == processType));

        /// <summary>Applies the assembly's migrations of that process type that are not applied yet, oldest first.</summary>
        public virtual void ApplyUpMigrations(Assembly assembly, MigrationProcessType processType = MigrationProcessType.Installation) =>
            Run(assembly, runner =>
            {
                foreach (var info in GetMigrations(runner, assembly, processType).OrderBy(info => info.Version))
                    if (!runner.VersionLoader.VersionInfo.HasAppliedMigration(info.Version))
                        runner.ApplyMigrationUp(info, true);
            });

        /// <summary>Reverts the assembly's applied migrations, newest first.</summary>
        public virtual void ApplyDownMigrations(Assembly assembly) =>
            Run(assembly, runner =>
            {
                foreach (var info in GetMigrations(runner, assembly, MigrationProcessType.NoMatter).OrderByDescending(info => info.Version))
                    if (runner.VersionLoader.VersionInfo.HasAppliedMigration(info.Version))
                        runner.ApplyMigrationDown(info, true);
            });

        /// <summary>Runs one migration's Up without recording a version (used for the host's own tables).</summary>
        public virtual void ApplyUpMigration(IMigration migration) => Run(null, runner => runner.Up(migration));
    }
}
