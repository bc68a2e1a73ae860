using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace Garmevan.StoragePlatform.AccountServer.Models.DbAccess
{
    /// <summary>The rows of one entity set of <see cref="StoragePlatformEntities"/>.</summary>
    /// <typeparam name="T">The entity class.</typeparam>
    public interface IDbRepository<T> : IQueryable<T> where T : class
    {
        /// <summary>Adds a row; it is written by the next SaveChanges.</summary>
        T Add(T entity);

        /// <summary>Removes a row; it is deleted by the next SaveChanges.</summary>
        T Remove(T entity);

        /// <summary>Returns the row with the key, or null when there is none (or no key is given).</summary>
        Task<T> SingleOrDefaultAsync(int? id);

        /// <summary>Returns the one row that matches, or null when none does.</summary>
        Task<T> SingleOrDefaultAsync(Expression<Func<T, bool>> predicate);
    }
}
