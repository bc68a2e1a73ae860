using System;

namespace Garmevan.StoragePlatform.AccountServer.Models.DbAccess
{
    /// <summary>A database transaction begun through <see cref="IDbAccess.BeginTransaction"/>; disposing it
    /// without committing rolls it back.</summary>
    public interface ICustomDbContextTransaction : IDisposable
    {
        /// <summary>Commits the transaction.</summary>
        void Commit();

        /// <summary>Rolls the transaction back.</summary>
        void Rollback();
    }
}
