// Stand-in for nopCommerce's Nop.Data: repositories over one SQLite file through linq2db, table names through
// INameCompatibility, schema through FluentMigrator (Create.TableFor<T>() and the entities' NopEntityBuilder<T>).
using System.Data;
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using FluentMigrator;
using FluentMigrator.Builders.Create;
using FluentMigrator.Builders.Create.Table;
using FluentMigrator.Expressions;
using FluentMigrator.Model;
using FluentMigrator.Runner;
using LinqToDB;
using LinqToDB.Async;
using LinqToDB.Data;
using LinqToDB.DataProvider.SQLite;
using LinqToDB.Mapping;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Events;
using Nop.Data.Mapping;
using Nop.Data.Mapping.Builders;

namespace Nop.Data
{
    public static class DataSettingsManager
    {
        /// <summary>SQLite connection string of the store's database</summary>
        public static string ConnectionString { get; set; }

        public static bool DatabaseInstalled { get; set; }

        public static bool IsDatabaseInstalled() => DatabaseInstalled;
    }

    /// <summary>Types of the loaded assemblies (the host's, this library's and the plug-ins')</summary>
    public static class NopTypeFinder
    {
        public static IEnumerable<Type> FindClassesOfType(Type assignTo) =>
            AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => !a.IsDynamic && !a.FullName.StartsWith("System") && !a.FullName.StartsWith("Microsoft"))
                .SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); } })
                .Where(t => t.IsClass && !t.IsAbstract && (assignTo.IsAssignableFrom(t) ||
                    (assignTo.IsGenericTypeDefinition && (t.BaseType?.IsGenericType == true && t.BaseType.GetGenericTypeDefinition() == assignTo ||
                        t.GetInterfaces().Any(i => i.IsGenericType && i.GetGenericTypeDefinition() == assignTo)))));
    }

    public interface IRepository<TEntity> where TEntity : BaseEntity
    {
        IQueryable<TEntity> Table { get; }
        Task<TEntity> GetByIdAsync(int? id, Func<IStaticCacheManager, CacheKey> getCacheKey = null, bool includeDeleted = true);
        Task<IList<TEntity>> GetAllAsync(Func<IQueryable<TEntity>, IQueryable<TEntity>> func = null);
        Task<IPagedList<TEntity>> GetAllPagedAsync(Func<IQueryable<TEntity>, IQueryable<TEntity>> func = null,
            int pageIndex = 0, int pageSize = int.MaxValue, bool getOnlyTotalCount = false, bool includeDeleted = true);
        Task InsertAsync(TEntity entity, bool publishEvent = true);
        Task UpdateAsync(TEntity entity, bool publishEvent = true);
        Task DeleteAsync(TEntity entity, bool publishEvent = true);
    }

    /// <summary>Entity repository over the store's SQLite database; publishes the entity events</summary>
    public class EntityRepository<TEntity> : IRepository<TEntity> where TEntity : BaseEntity
    {
        private static DataOptions _options;
        private readonly IEventPublisher _eventPublisher;

        public EntityRepository(IEventPublisher eventPublisher) => _eventPublisher = eventPublisher;

        private static DataOptions Options => _options ??= CreateOptions();

        private static DataOptions CreateOptions()
        {
            var schema = new MappingSchema();
            var builder = new FluentMappingBuilder(schema);
            var entity = builder.Entity<TEntity>().HasTableName(NameCompatibilityManager.GetTableName(typeof(TEntity)));
            entity.Property(e => e.Id).IsPrimaryKey().IsIdentity();
            var parameter = Expression.Parameter(typeof(TEntity));
            foreach (var property in typeof(TEntity).GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                var member = Expression.Lambda<Func<TEntity, object>>(Expression.Convert(Expression.Property(parameter, property), typeof(object)), parameter);
                if (!NopEntityColumns.IsColumn(property))
                    entity.Property(member).IsNotColumn();
                else if (property.Name != nameof(BaseEntity.Id))
                    entity.Property(member).HasColumnName(NameCompatibilityManager.GetColumnName(typeof(TEntity), property.Name));
            }
            builder.Build();
            return new DataOptions().UseSQLite(DataSettingsManager.ConnectionString, SQLiteProvider.Microsoft).UseMappingSchema(schema);
        }

        private static DataContext CreateContext() => new(Options);

        public virtual IQueryable<TEntity> Table => CreateContext().GetTable<TEntity>();

        public virtual async Task<TEntity> GetByIdAsync(int? id, Func<IStaticCacheManager, CacheKey> getCacheKey = null, bool includeDeleted = true)
        {
            // getCacheKey and includeDeleted are ignored, so each call reads the database.
            // nopCommerce caches through the given key and can leave out soft-deleted rows.
            if (!id.HasValue || id == 0)
                return null;
            using var context = CreateContext();
            return await AsyncExtensions.FirstOrDefaultAsync(context.GetTable<TEntity>(), e => e.Id == id.Value);
        }

        public virtual async Task<IList<TEntity>> GetAllAsync(Func<IQueryable<TEntity>, IQueryable<TEntity>> func = null)
        {
            using var context = CreateContext();
            var query = func != null ? func(context.GetTable<TEntity>()) : context.GetTable<TEntity>();
            return await AsyncExtensions.ToListAsync(query);
        }

        public virtual async Task<IPagedList<TEntity>> GetAllPagedAsync(Func<IQueryable<TEntity>, IQueryable<TEntity>> func = null,
            int pageIndex = 0, int pageSize = int.MaxValue, bool getOnlyTotalCount = false, bool includeDeleted = true)
        {
            using var context = CreateContext();
            var query = func != null ? func(context.GetTable<TEntity>()) : context.GetTable<TEntity>();
            var count = await AsyncExtensions.CountAsync(query);
            // includeDeleted is ignored here, unlike nopCommerce, which filters soft-deleted rows
            // when it is false.
            var items = getOnlyTotalCount ? new List<TEntity>() : await AsyncExtensions.ToListAsync(query.Skip(pageIndex * Math.Max(pageSize, 1)).Take(pageSize));
            return new PagedList<TEntity>(items, pageIndex, pageSize, count);
        }

        public virtual async Task InsertAsync(TEntity entity, bool publishEvent = true)
        {
            ArgumentNullException.ThrowIfNull(entity);
            using (var context = CreateContext())
                entity.Id = await context.InsertWithInt32IdentityAsync(entity);
            if (publishEvent)
                await _eventPublisher.PublishAsync(new EntityInsertedEvent<TEntity>(entity));
        }

        public virtual async Task UpdateAsync(TEntity entity, bool publishEvent = true)
        {
            ArgumentNullException.ThrowIfNull(entity);
            using (var context = CreateContext())
                await context.UpdateAsync(entity);
            if (publishEvent)
                await _eventPublisher.PublishAsync(new EntityUpdatedEvent<TEntity>(entity));
        }

        public virtual async Task DeleteAsync(TEntity entity, bool publishEvent = true)
        {
            ArgumentNullException.ThrowIfNull(entity);
            // The row is always removed. nopCommerce marks soft-deletable entities as deleted and
            // updates them instead.
            using (var context = CreateContext())
                await context.DeleteAsync(entity);
            if (publishEvent)
                await _eventPublisher.PublishAsync(new EntityDeletedEvent<TEntity>(entity));
        }
    }

    public interface INopDataProvider
    {
        /// <summary>Max length of each string column of the entity's table (name, length)</summary>
        IDictionary<string, int> GetColumnsMaxLength<TEntity>() where TEntity : BaseEntity;
    }

    /// <summary>Reads the column lengths that the entity's table is created with</summary>
    public class SqLiteNopDataProvider : INopDataProvider
    {
        private readonly System.Collections.Concurrent.ConcurrentDictionary<Type, IDictionary<string, int>> _columnsMaxLength = new();

        public virtual IDictionary<string, int> GetColumnsMaxLength<TEntity>() where TEntity : BaseEntity =>
            _columnsMaxLength.GetOrAdd(typeof(TEntity), type => NopEntityColumns.CreateTableExpression(type).Columns
                .Where(c => c.Type == DbType.String && c.Size is > 0 and < int.MaxValue)
                .ToDictionary(c => c.Name, c => c.Size.Value));
    }
}

namespace Nop.Data.Mapping
{
    public interface INameCompatibility
    {
        Dictionary<Type, string> TableNames { get; }
        Dictionary<(Type, string), string> ColumnName { get; }
    }

    public static class NameCompatibilityManager
    {
        //found once: the plug-ins' assemblies are loaded before the first table is named
        private static readonly Lazy<List<INameCompatibility>> _compatibilities = new(() =>
            NopTypeFinder.FindClassesOfType(typeof(INameCompatibility)).Select(t => (INameCompatibility)Activator.CreateInstance(t)).ToList());

        private static List<INameCompatibility> Compatibilities => _compatibilities.Value;

        public static string GetTableName(Type type) =>
            Compatibilities.SelectMany(c => c.TableNames).Where(p => p.Key == type).Select(p => p.Value).FirstOrDefault() ?? type.Name;

        public static string GetColumnName(Type type, string propertyName) =>
            Compatibilities.SelectMany(c => c.ColumnName).Where(p => p.Key == (type, propertyName)).Select(p => p.Value).FirstOrDefault() ?? propertyName;
    }

    /// <summary>The entity's plain properties, the columns of its table</summary>
    public static class NopEntityColumns
    {
        private static readonly Dictionary<Type, Func<ICreateTableColumnAsTypeSyntax, ICreateTableColumnOptionOrWithColumnSyntax>> _types = new()
        {
            [typeof(int)] = c => c.AsInt32(),
            [typeof(long)] = c => c.AsInt64(),
            [typeof(string)] = c => c.AsString(int.MaxValue),
            [typeof(bool)] = c => c.AsBoolean(),
            [typeof(decimal)] = c => c.AsDecimal(18, 4),
            [typeof(double)] = c => c.AsDouble(),
            [typeof(DateTime)] = c => c.AsDateTime2(),
            [typeof(byte[])] = c => c.AsBinary(int.MaxValue),
        };

        private static Type PlainType(Type type) => Nullable.GetUnderlyingType(type) ?? type;

        public static bool IsColumn(PropertyInfo property) =>
            property.CanRead && property.CanWrite && _types.ContainsKey(PlainType(property.PropertyType));

        /// <summary>Fills the table expression: the builder's columns, the Id key, then a column for each plain property</summary>
        public static void RetrieveTableExpressions(Type type, CreateTableExpressionBuilder builder)
        {
            var entityBuilder = NopTypeFinder.FindClassesOfType(typeof(IEntityBuilder))
                .FirstOrDefault(t => t.BaseType?.GetGenericArguments().FirstOrDefault() == type);
            if (entityBuilder != null)
                ((IEntityBuilder)Activator.CreateInstance(entityBuilder)).MapEntity(builder);

            var expression = builder.Expression;
            if (!expression.Columns.Any(c => c.IsPrimaryKey))
                expression.Columns.Insert(0, new ColumnDefinition
                {
                    Name = nameof(BaseEntity.Id), Type = DbType.Int32, IsIdentity = true, IsPrimaryKey = true,
                    IsNullable = false, TableName = expression.TableName, ModificationType = ColumnModificationType.Create
                });

            foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(IsColumn))
            {
                var name = NameCompatibilityManager.GetColumnName(type, property.Name);
                if (expression.Columns.Any(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
                    continue;
                var column = _types[PlainType(property.PropertyType)](builder.WithColumn(name));
                if (property.PropertyType == typeof(string) || Nullable.GetUnderlyingType(property.PropertyType) != null)
                    column.Nullable();
                else
                    column.NotNullable();
            }
        }

        public static CreateTableExpression CreateTableExpression(Type type)
        {
            var expression = new CreateTableExpression { TableName = NameCompatibilityManager.GetTableName(type) };
            RetrieveTableExpressions(type, new CreateTableExpressionBuilder(expression, null));
            return expression;
        }
    }
}

namespace Nop.Data.Mapping.Builders
{
    public interface IEntityBuilder
    {
        void MapEntity(CreateTableExpressionBuilder table);
    }

    public abstract class NopEntityBuilder<TEntity> : IEntityBuilder where TEntity : BaseEntity
    {
        public abstract void MapEntity(CreateTableExpressionBuilder table);
    }
}

namespace Nop.Data.Extensions
{
    public static class FluentMigratorExtensions
    {
        public static void TableFor<TEntity>(this ICreateExpressionRoot expressionRoot) where TEntity : BaseEntity
        {
            var type = typeof(TEntity);
            var builder = (CreateTableExpressionBuilder)expressionRoot.Table(NameCompatibilityManager.GetTableName(type));
            NopEntityColumns.RetrieveTableExpressions(type, builder);
        }
    }
}

namespace Nop.Data.Migrations
{
    public enum MigrationProcessType
    {
        NoMatter,
        Installation,
        Update
    }

    public class NopMigrationAttribute : MigrationAttribute
    {
        public NopMigrationAttribute(string dateTime, string description, MigrationProcessType targetMigrationProcess = MigrationProcessType.NoMatter)
            : base(DateTime.ParseExact(dateTime, "yyyy/MM/dd HH:mm:ss:fffffff", CultureInfo.InvariantCulture).Ticks, description)
        {
            TargetMigrationProcess = targetMigrationProcess;
        }

        public MigrationProcessType TargetMigrationProcess { get; }
    }

    /// <summary>Runs an assembly's [NopMigration] migrations up (install) or down (uninstall) on the store's database</summary>
    public class MigrationManager
    {
        private static IEnumerable<IMigration> GetMigrations(Assembly assembly, bool up)
        {
            var migrations = assembly.GetTypes()
                .Where(t => typeof(IMigration).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<NopMigrationAttribute>() != null)
                .OrderBy(t => t.GetCustomAttribute<NopMigrationAttribute>().Version);
            // Every [NopMigration] migration of the assembly is returned, whatever its
            // TargetMigrationProcess. nopCommerce filters them by process type and by whether they
            // were already applied.
            return (up ? migrations : migrations.Reverse()).Select(t => (IMigration)Activator.CreateInstance(t));
        }

        private static void Run(Action<IMigrationRunner> action)
        {
            using var provider = new ServiceCollection()
                .AddFluentMigratorCore()
                .ConfigureRunner(rb => rb.AddSQLite().WithGlobalConnectionString(DataSettingsManager.ConnectionString))
                .BuildServiceProvider(false);
            using var scope = provider.CreateScope();
            action(scope.ServiceProvider.GetRequiredService<IMigrationRunner>());
        }

        public virtual void ApplyUpMigrations(Assembly assembly) =>
            Run(runner => { foreach (var migration in GetMigrations(assembly, true)) runner.Up(migration); });

        public virtual void ApplyDownMigrations(Assembly assembly) =>
            Run(runner => { foreach (var migration in GetMigrations(assembly, false)) runner.Down(migration); });
    }
}
