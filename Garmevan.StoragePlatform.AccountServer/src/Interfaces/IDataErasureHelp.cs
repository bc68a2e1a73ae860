using System;

using Garmevan.StoragePlatform.AccountServer.Enums;

namespace Garmevan.StoragePlatform.AccountServer.Interfaces
{
    /// <summary>The steps of a data erasure request that reach beyond its own rows.</summary>
    public interface IDataErasureHelp
    {
        /// <summary>Sets the status of the request (it is stored by the caller).</summary>
        void UpdateErasureStatus(IDataErasure erasure, DataErasureStatus status);

        /// <summary>
        /// Queues on the storage server of each account the task that erases its files of the request. Nothing is
        /// queued unless every account has its server and its data key at hand.
        /// </summary>
        void CreateErasureTasksWithinTransaction(Guid erasureGuid, string[] accountGuids);
    }
}
