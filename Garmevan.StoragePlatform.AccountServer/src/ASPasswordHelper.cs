using System.Linq;

using Garmevan.StoragePlatform.AccountServer.Interfaces;
using Garmevan.StoragePlatform.AccountServer.Models;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Interface;

using NLog;

using Renvinex.Utilities.Cryptography;

namespace Garmevan.StoragePlatform.AccountServer
{
    /// <summary>
    /// Changes the account server's admin password. The storage servers whose pool has no password of its own use
    /// the account server's: they keep the old one as their pending password change and are synced to the new one.
    /// </summary>
    public class ASPasswordHelper : SPPasswordHelper
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly StoragePlatformEntities db;
        private readonly IASServerSyncHelper serverSyncHelper;

        /// <summary>Creates the helper.</summary>
        public ASPasswordHelper(ISPSettingsHelper settingsHelper, StoragePlatformEntities db, IASServerSyncHelper serverSyncHelper)
            : base(settingsHelper)
        {
            this.db = db;
            this.serverSyncHelper = serverSyncHelper;
        }

        /// <inheritdoc />
        protected override Logger Logger => logger;

        /// <inheritdoc />
        public override bool ChangeAdminPassword(string newPassword)
        {
            var oldPassword = ASGlobals.Settings.AdminPass;
            if (!string.IsNullOrEmpty(oldPassword) && oldPassword != newPassword)
            {
                var storageServer = (int)PresetServerType.StorageServer;
                var servers = (from s in db.BackupServer
                               join p in db.StoragePool on s.StoragePoolId equals p.Id into pools
                               from p in pools.DefaultIfEmpty()
                               where !s.Deleted && s.ServerTypeId == storageServer && s.OldPassword == null && p.Password == null
                               select s).ToList();
                var encrypted = oldPassword.EncryptWithAesCBC(ASGlobals.Settings.ActivationKey);
                servers.ForEach(s => s.OldPassword = encrypted);
                db.SaveChanges();
            }

            var changed = base.ChangeAdminPassword(newPassword);
            serverSyncHelper.SyncAdminPasswords();
            return changed;
        }
    }
}
