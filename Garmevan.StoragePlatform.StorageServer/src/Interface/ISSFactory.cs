/*
 * Declares the factory that storage-server classes use to get their managers and helpers;
 * AccountManager gets its task and event managers this way. CreateTaskManager is generic: the
 * caller names the task manager interface it wants, which must be a class type implementing
 * ISPTaskManager.
 */
using Garmevan.StoragePlatform.Common.Interface;

namespace Garmevan.StoragePlatform.StorageServer.Interface
{
    /// <summary>Creates the storage server's managers and helpers (implemented by SSFactory).</summary>
    public interface ISSFactory
    {
        ISSManager CreateSSManager();

        T CreateTaskManager<T>() where T : class, ISPTaskManager;

        IRollupHelper CreateRollupHelper();

        IDeleteAccountsHelper CreateDeleteAccountsHelper();

        ISPSessionManager CreateSessionManager();

        IInstrumentationHelper GetInstrumentationHelper();

        IAccountManager CreateAccountManager();

        IMirrorManager CreateMirrorManager();

        IBackupsHelper CreateBackupsHelper();

        ISPSettingsHelper CreateSettingsHelper();

        ISPServerBackupHelper CreateServerBackupHelper();

        ISSEventManager CreateEventManager();

        IActivityManager GetActivityManager();
    }
}
