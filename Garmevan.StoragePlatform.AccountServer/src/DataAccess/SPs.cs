using SubSonic;

namespace Garmevan.StoragePlatform.AccountServer.DataAccess
{
    /// <summary>The stored procedures of the account server's database that the legacy services call (Models/Schema.MySql.sql).</summary>
    public static class SPs
    {
        /// <summary>The path ("root/collection/group") of the group.</summary>
        public static StoredProcedure GetGroupPathById(int id)
        {
            return new StoredProcedure("GetGroupPathById").AddParameter("@Id", id);
        }

        /// <summary>Sets every group and collection below the collection to the automatic limit, audited with the caller.</summary>
        public static StoredProcedure SetCollectionChildrenToAutoLimit(int id, string userName, string ip)
        {
            return new StoredProcedure("SetCollectionChildrenToAutoLimit").AddParameter("@Id", id).AddParameter("@User", userName).AddParameter("@Ip", ip);
        }

        /// <summary>The accounts below the group (all for id 0) that hold more than their limit.</summary>
        public static StoredProcedure GetOverLimitAccounts(int id)
        {
            return new StoredProcedure("GetOverLimitAccounts").AddParameter("@Id", id);
        }
    }
}
