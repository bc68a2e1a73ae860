using System;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.StoragePlatform.StorageServer.Interface;
using Garmevan.StoragePlatform.StorageServer.Sys.Server;
using Renvinex.Utilities;

namespace Garmevan.StoragePlatform.StorageServer
{
    /// <summary>Used for creation of objects that comply to the ISSFactory interface.</summary>
    public class SSFactory : ISSFactory
    {
        /// <summary>Gets a static reference to the storage server factory.</summary>
        public static ISSFactory Instance { get; } = new SSFactory();

        /// <summary>Create a ISSManager object.</summary>
        public ISSManager CreateSSManager() => SSManager.Instance;

        /// <summary>Create a ISSTaskManager object.</summary>
        public T CreateTaskManager<T>() where T : class, ISPTaskManager => new SSTaskManager(ServerStatus.Instance, SPServiceApiFactory.Instance, this.CreateAccountManager(), ActivityManager.Instance) as T;

        /// <summary>Create a lazy-loaded task manager.</summary>
        private Lazy<T> CreateLazyTaskManager<T>() where T : class, ISPTaskManager => new Lazy<T>(this.CreateTaskManager<T>);

        /// <summary>Create an IRollupHelper object.</summary>
        public IRollupHelper CreateRollupHelper() => new RollupHelper(this.CreateTaskManager<ISSTaskManager>());

        /// <summary>Create an IDeleteAccountsHelper object.</summary>
        public IDeleteAccountsHelper CreateDeleteAccountsHelper() => new DeleteAccountsHelper();

        /// <summary>Create an ISPSessionManager object.</summary>
        public ISPSessionManager CreateSessionManager() => new SPSessionManager(this.CreateLazyTaskManager<ISPTaskManager>());

        /// <summary>Get an IInstrumentationHelper object.</summary>
        public IInstrumentationHelper GetInstrumentationHelper() => InstrumentationHelper.Instance;

        /// <summary>Create an IAccountManager object.</summary>
        public IAccountManager CreateAccountManager() => new AccountManager(this);

        /// <summary>Create an IMirrorManager object.</summary>
        public IMirrorManager CreateMirrorManager() => new MirrorManager(this.CreateAccountManager(), this.CreateTaskManager<ISSTaskManager>(), new SSTelemetryHelper());

        /// <summary>Create an IBackupsHelper object.</summary>
        public IBackupsHelper CreateBackupsHelper() => new BackupsHelper(this.CreateTaskManager<ISSTaskManager>());

        /// <summary>Create an ISPSettingsHelper object.</summary>
        public ISPSettingsHelper CreateSettingsHelper() => new SSSettingsHelper(new Lazy<ISSEventManager>(this.CreateEventManager));

        /// <summary>
        /// Each method below returns a new instance per call, except where it returns a shared
        /// Instance.
        /// </summary>
        public ISPServerBackupHelper CreateServerBackupHelper() => new SPServerBackupHelper(ExitSignalTimer.Instance);

        /// <summary>
        /// A new event manager per call; queue state lives in shared settings and files, so
        /// instances see the same queue.
        /// </summary>
        public ISSEventManager CreateEventManager() => new SSEventManager(ServerStatus.Instance, ActivityManager.Instance);

        public IActivityManager GetActivityManager() => ActivityManager.Instance;
    }
}
