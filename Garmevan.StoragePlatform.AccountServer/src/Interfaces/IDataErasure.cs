using System;

namespace Garmevan.StoragePlatform.AccountServer.Interfaces
{
    /// <summary>A request to erase files from the backups of accounts (table DataErasure).</summary>
    public interface IDataErasure
    {
        Guid ErasureGuid { get; }

        string CreatedBy { get; set; }

        DateTime CreatedOn { get; set; }

        string Reason { get; set; }

        string Notes { get; set; }

        /// <summary>A DataErasureStatus.</summary>
        int Status { get; set; }

        /// <summary>What the storage servers reported of the erasure.</summary>
        string ServiceLogs { get; set; }

        /// <summary>Whether the request is not stored yet.</summary>
        bool IsNew { get; }

        /// <summary>Whether a value changed since the request was read or saved.</summary>
        bool IsDirty { get; }

        /// <summary>Stores the request, recording the user as its modifier.</summary>
        void Save(string userName);
    }
}
