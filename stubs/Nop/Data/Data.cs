// Stand-in for nopCommerce Nop.Data: in-memory tables, repositories, migrations and the async query helpers
using System.Linq.Expressions;
using FluentMigrator;
using FluentMigrator.Builders.Create;
using FluentMigrator.Builders.Create.Table;
using FluentMigrator.Expressions;
using FluentMigrator.Infrastructure;
using Nop.Core;

namespace Nop.Data
{
	/// <summary>
	/// Repository of an entity
	/// </summary>
	public partial interface IRepository<TEntity> where TEntity : BaseEntity
	{
		IQueryable<TEntity> Table { get; }

		Task<TEntity> GetByIdAsync(int? id);

		Task InsertAsync(TEntity entity);

		Task UpdateAsync(TEntity entity);

		Task DeleteAsync(TEntity entity);

		Task<int> DeleteAsync(Expression<Func<TEntity, bool>> predicate);
	}

	/// <summary>
	/// In-memory data store: one table per entity with generated ids and unique indexes
	/// </summary>
	public partial class NopDataStore
	{
		#region Nested class

		protected class DataTable
		{
			public List<BaseEntity> Rows { get; } = new();
			public int NextId { get; set; } = 1;
			public List<string[]> UniqueIndexes { get; } = new();
		}

		#endregion

		#region Fields

		protected readonly Dictionary<string, DataTable> _tables = new(StringComparer.OrdinalIgnoreCase);

		#endregion

		#region Ctor

		public NopDataStore()
		{
			foreach (var type in typeof(BaseEntity).Assembly.GetTypes().Where(type => type.IsSubclassOf(typeof(BaseEntity))))
				_tables[type.Name] = new DataTable();
		}

		#endregion

		#region Utilities

		protected DataTable GetTable(Type type)
		{
			lock (_tables)
				return _tables.TryGetValue(type.Name, out var table) ? table : throw new InvalidOperationException($"Table '{type.Name}' does not exist");
		}

		protected static void CheckUnique(DataTable table, BaseEntity entity)
		{
			foreach (var columns in table.UniqueIndexes)
			{
				var values = columns.Select(column => entity.GetType().GetProperty(column)?.GetValue(entity)).ToArray();
				if (table.Rows.Any(row => row.Id != entity.Id && columns.Select(column => row.GetType().GetProperty(column)?.GetValue(row)).SequenceEqual(values)))
					throw new InvalidOperationException($"Duplicate key in '{entity.GetType().Name}' ({string.Join(", ", columns)})");
			}
		}

		#endregion

		#region Methods

		public IList<T> GetRows<T>() where T : BaseEntity
		{
			var table = GetTable(typeof(T));
			lock (table)
				return table.Rows.Select(row => (T)row.Clone()).ToList();
		}

		public void Insert(BaseEntity entity)
		{
			var table = GetTable(entity.GetType());
			lock (table)
			{
				if (entity.Id == 0)
					entity.Id = table.NextId;
				CheckUnique(table, entity);
				table.NextId = Math.Max(table.NextId, entity.Id + 1);
				table.Rows.Add(entity.Clone());
			}
		}

		public void Update(BaseEntity entity)
		{
			var table = GetTable(entity.GetType());
			lock (table)
			{
				var index = table.Rows.FindIndex(row => row.Id == entity.Id);
				if (index < 0)
					return;
				CheckUnique(table, entity);
				table.Rows[index] = entity.Clone();
			}
		}

		public int Delete(Type type, Func<BaseEntity, bool> predicate)
		{
			var table = GetTable(type);
			lock (table)
				return table.Rows.RemoveAll(row => predicate(row));
		}

		/// <summary>
		/// Applies the create/delete table and create unique index expressions of a migration
		/// </summary>
		public void Apply(IEnumerable<IMigrationExpression> expressions)
		{
			foreach (var expression in expressions)
			{
				lock (_tables)
				{
					switch (expression)
					{
						case CreateTableExpression create:
							_tables.TryAdd(create.TableName, new DataTable());
							break;
						case DeleteTableExpression delete:
							_tables.Remove(delete.TableName);
							break;
						case CreateIndexExpression index when index.Index.IsUnique:
							_tables[index.Index.TableName].UniqueIndexes.Add(index.Index.Columns.Select(column => column.Name).ToArray());
							break;
					}
				}
			}
		}

		#endregion
	}

	/// <summary>
	/// Repository over the in-memory data store
	/// </summary>
	public partial class EntityRepository<TEntity> : IRepository<TEntity> where TEntity : BaseEntity
	{
		protected readonly NopDataStore _dataStore;

		public EntityRepository(NopDataStore dataStore)
		{
			_dataStore = dataStore;
		}

		/// <summary>
		/// Each access copies every row of the table into a list at that moment, so queries run
		/// over a snapshot, whereas in nopCommerce Table is a database query that runs only when
		/// enumerated.
		/// </summary>
		public IQueryable<TEntity> Table => _dataStore.GetRows<TEntity>().AsQueryable();

		public Task<TEntity> GetByIdAsync(int? id) => Task.FromResult(Table.FirstOrDefault(entity => entity.Id == id));

		/// <summary>
		/// Unlike nopCommerce, whose insert, update and delete methods publish entity events by
		/// default, these methods publish no event.
		/// </summary>
		public Task InsertAsync(TEntity entity)
		{
			_dataStore.Insert(entity);
			return Task.CompletedTask;
		}

		public Task UpdateAsync(TEntity entity)
		{
			_dataStore.Update(entity);
			return Task.CompletedTask;
		}

		public Task DeleteAsync(TEntity entity)
		{
			// The row is removed for every entity type, whereas nopCommerce's DeleteAsync sets
			// Deleted and keeps the row for entities that implement ISoftDeletedEntity.
			_dataStore.Delete(typeof(TEntity), row => row.Id == entity.Id);
			return Task.CompletedTask;
		}

		public Task<int> DeleteAsync(Expression<Func<TEntity, bool>> predicate)
		{
			var func = predicate.Compile();
			return Task.FromResult(_dataStore.Delete(typeof(TEntity), row => func((TEntity)row)));
		}
	}

	/// <summary>
	/// Migration context that only collects the expressions
	/// </summary>
	public partial class ExpressionsMigrationContext : IMigrationContext
	{
		public IServiceProvider ServiceProvider { get; }
		public ICollection<IMigrationExpression> Expressions { get; set; } = new List<IMigrationExpression>();
		public IQuerySchema QuerySchema { get; }
		public string Connection { get; set; }
	}
}

namespace Nop.Data.Migrations
{
	public enum MigrationProcessType { Installation }

	/// <summary>
	/// Migration attribute with the version taken from a date and time
	/// </summary>
	public partial class NopMigrationAttribute : MigrationAttribute
	{
		/// <summary>
		/// The targetMigrationProcess argument is ignored here, while nopCommerce's attribute keeps
		/// it so that migrations can be chosen by process type.
		/// </summary>
		public NopMigrationAttribute(string dateTime, string description, MigrationProcessType targetMigrationProcess)
			: base(DateTime.Parse(dateTime, System.Globalization.CultureInfo.InvariantCulture).Ticks, description)
		{
		}
	}
}

namespace Nop.Data.Extensions
{
	/// <summary>
	/// FluentMigrator extensions
	/// </summary>
	public static class FluentMigratorExtensions
	{
		/// <summary>
		/// Creates the table of an entity (the in-memory store keeps whole entities, so no columns are declared)
		/// </summary>
		public static ICreateTableWithColumnSyntax TableFor<TEntity>(this ICreateExpressionRoot expressionRoot) where TEntity : BaseEntity =>
			expressionRoot.Table(typeof(TEntity).Name);
	}
}

namespace System.Linq
{
	/// <summary>
	/// Async query helpers
	/// </summary>
	public static class AsyncIQueryableExtensions
	{
		public static Task<List<TSource>> ToListAsync<TSource>(this IQueryable<TSource> source) => Task.FromResult(source.ToList());

		public static Task<TSource> FirstOrDefaultAsync<TSource>(this IQueryable<TSource> source, Expression<Func<TSource, bool>> predicate) =>
			Task.FromResult(source.FirstOrDefault(predicate));

		public static Task<int> CountAsync<TSource>(this IQueryable<TSource> source, Expression<Func<TSource, bool>> predicate) =>
			Task.FromResult(source.Count(predicate));

		/// <summary>
		/// A page size below 1 is not raised to 1 as in nopCommerce, so a size of 0 gives an empty
		/// page here.
		/// </summary>
		public static Task<IPagedList<TSource>> ToPagedListAsync<TSource>(this IQueryable<TSource> source, int pageIndex, int pageSize) =>
			Task.FromResult<IPagedList<TSource>>(new PagedList<TSource>(source.Skip(pageIndex * pageSize).Take(pageSize).ToList(), source.Count()));
	}

	/// <summary>
	/// Async enumerable helpers
	/// </summary>
	public static class AsyncIEnumerableExtensions
	{
		public static async IAsyncEnumerable<TResult> SelectAwait<TSource, TResult>(this IEnumerable<TSource> source, Func<TSource, ValueTask<TResult>> selector)
		{
			foreach (var item in source)
				yield return await selector(item);
		}
	}
}
