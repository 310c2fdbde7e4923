using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Repositories;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Infrastructure;
using System.Linq;
using System.Linq.Expressions;

namespace Forms.Persistence.EntityFramework.Repositories
{
    /// <summary>
    /// Loads and stores one kind of entity over the database context that the application context hands it.
    /// Changes are saved when the application context commits, unless a method says otherwise.
    /// </summary>
    public abstract class BaseRepository<T> : IEntityRepository<T> where T : class, IAggregateRoot
    {
        protected readonly IEntityContext AppContext;

        protected BaseRepository(IEntityContext appContext)
        {
            AppContext = appContext;
        }

        /// <summary>Over a database context that the caller opened (and disposes) itself.</summary>
        protected BaseRepository(FormsEntities context) : this(new EntityContext(context))
        {
        }

        /// <summary>The database context of the application context.</summary>
        protected FormsEntities Context
        {
            get { return AppContext.GetPersistenceContext(); }
        }

        protected DbSet<T> Set
        {
            get { return Context.Set<T>(); }
        }

        public virtual IQueryable<T> All
        {
            get { return Set; }
        }

        /// <summary>All the entities, with the given navigations loaded along.</summary>
        public virtual IQueryable<T> AllIncluding(params Expression<Func<T, object>>[] includeProperties)
        {
            IQueryable<T> query = Set;
            foreach (var include in includeProperties)
            {
                query = query.Include(include);
            }
            return query;
        }

        public virtual T Find(object id)
        {
            return Set.Find(id);
        }

        public virtual T FindIncluding(object id, params Expression<Func<T, object>>[] includeProperties)
        {
            IQueryable<T> query = Set;
            foreach (var include in includeProperties)
            {
                query = query.Include(include);
            }
            return query.FirstOrDefault(KeyEquals(id));
        }

        /// <summary>
        /// Finds the entity (from the context when it is already loaded) and loads each included path
        /// in a query of its own, so that no single query joins every path.
        /// </summary>
        public virtual T FindIncludingOptimized(object id, params Expression<Func<T, object>>[] includeProperties)
        {
            var entity = Find(id);
            if (entity == null)
            {
                return null;
            }
            foreach (var include in includeProperties)
            {
                Set.Where(KeyEquals(id)).Include(include).Load();
            }
            return entity;
        }

        /// <summary>
        /// Adds a new entity (its key not set yet, or not in the database) or marks a detached stored one as modified.
        /// </summary>
        public virtual void InsertOrUpdate(T entity)
        {
            var entry = Context.Entry(entity);
            if (entry.State != EntityState.Detached)
            {
                return;
            }
            var key = typeof(T).GetProperty(KeyName).GetValue(entity);
            if (IsDefault(key) || !Set.AsNoTracking().Any(KeyEquals(key)))
            {
                Set.Add(entity);
            }
            else
            {
                Set.Attach(entity);
                entry.State = EntityState.Modified;
            }
        }

        /// <summary>
        /// Adds the entity with every new entity it refers to.
        /// </summary>
        public virtual void InsertGraph(T entity)
        {
            Set.Add(entity);
        }

        public virtual void Delete(object id)
        {
            var entity = Find(id);
            if (entity != null)
            {
                Set.Remove(entity);
            }
        }

        /// <summary>
        /// The repository holds nothing of its own: the database context belongs to the application context.
        /// </summary>
        public virtual void Dispose()
        {
        }

        /// <summary>The name of the key property of <typeparamref name="T"/>.</summary>
        protected string KeyName
        {
            get
            {
                var objectContext = ((IObjectContextAdapter)Context).ObjectContext;
                return objectContext.CreateObjectSet<T>().EntitySet.ElementType.KeyMembers.Single().Name;
            }
        }

        /// <summary>entity => entity.key == id</summary>
        protected Expression<Func<T, bool>> KeyEquals(object id)
        {
            var parameter = Expression.Parameter(typeof(T), "e");
            var key = Expression.Property(parameter, KeyName);
            var type = Nullable.GetUnderlyingType(key.Type) ?? key.Type;
            var value = Expression.Convert(Expression.Constant(type.IsInstanceOfType(id) ? id : Convert.ChangeType(id, type)), key.Type);
            return Expression.Lambda<Func<T, bool>>(Expression.Equal(key, value), parameter);
        }

        /// <summary>True when a key still holds the default value of its type.</summary>
        private static bool IsDefault(object key)
        {
            return key == null || (key.GetType().IsValueType && key.Equals(Activator.CreateInstance(key.GetType())));
        }

        private readonly Dictionary<string, object> _memo = new Dictionary<string, object>();

        /// <summary>
        /// Answers a repeated question from what this repository found the first time it was asked
        /// (the *Memoize methods: for lookups made again and again while one request or operation runs).
        /// </summary>
        protected TResult Memoize<TResult>(Func<TResult> get, string method, params object[] args)
        {
            var key = method + "(" + string.Join(",", args) + ")";
            object value;
            if (!_memo.TryGetValue(key, out value))
            {
                value = get();
                _memo[key] = value;
            }
            return (TResult)value;
        }

        /// <summary>Forgets what the *Memoize methods found, so that they read again.</summary>
        protected void ClearMemo()
        {
            _memo.Clear();
        }

        /// <summary>The latest snapshot of the user: who did a change, as it is recorded.</summary>
        protected cf_user_snapshot GetLatestSnapshot(cf_users user)
        {
            return Context.cf_user_snapshot.Where(s => s.user_id == user.user_id).OrderByDescending(s => s.id).FirstOrDefault();
        }

        /// <summary>Saves the changes of the database context now.</summary>
        protected void Save()
        {
            Context.SaveChanges();
        }
    }
}
