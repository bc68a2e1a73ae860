using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace Garmevan.StoragePlatform.AccountServer.Models.DbAccess
{
    /// <summary>The rows of one entity set of <see cref="StoragePlatformEntities"/>; queries on it run in the
    /// database.</summary>
    /// <typeparam name="T">The entity class.</typeparam>
    public class DbRepository<T> : IDbRepository<T> where T : class
    {
        /// <summary>Creates the repository of the entity set of <typeparamref name="T"/>.</summary>
        public DbRepository(StoragePlatformEntities context)
        {
            Context = context;
            Set = context.Set<T>();
        }

        /// <summary>The entities' context.</summary>
        protected StoragePlatformEntities Context { get; }

        /// <summary>The entity set.</summary>
        protected DbSet<T> Set { get; }

        /// <inheritdoc />
        public T Add(T entity)
        {
            return Set.Add(entity);
        }

        /// <inheritdoc />
        public T Remove(T entity)
        {
            return Set.Remove(entity);
        }

        /// <inheritdoc />
        public async Task<T> SingleOrDefaultAsync(int? id)
        {
            return id.HasValue ? await Set.FindAsync(id.Value) : null;
        }

        /// <inheritdoc />
        public Task<T> SingleOrDefaultAsync(Expression<Func<T, bool>> predicate)
        {
            return Set.SingleOrDefaultAsync(predicate);
        }

        /// <inheritdoc />
        public Type ElementType => ((IQueryable<T>)Set).ElementType;

        /// <inheritdoc />
        public Expression Expression => ((IQueryable<T>)Set).Expression;

        /// <inheritdoc />
        public IQueryProvider Provider => ((IQueryable<T>)Set).Provider;

        /// <inheritdoc />
        public IEnumerator<T> GetEnumerator()
        {
            return ((IEnumerable<T>)Set).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
