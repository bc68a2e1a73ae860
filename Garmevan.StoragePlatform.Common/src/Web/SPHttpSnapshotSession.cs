using System;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Properties;
using NLog;
using static Renvinex.Utilities.Storage;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.Common.Web
{
	/// <summary>
	/// Snapshot that will be deleted on session ending.
	/// </summary>
	[Serializable]
	[DataContract]
	public class SPHttpSnapshotSession : SPHttpSession
	{
		private static readonly ILogger logger = LogManager.GetCurrentClassLogger();

        [DataMember]
		public string AccountGuid { get; set; }

		/// <summary>
		/// The total size of the snapshot files
		/// </summary>
		[DataMember]
		public long TotalSize { get; set; }

		/// <summary>
		/// The completed total size of the snapshot files
		/// </summary>
		[DataMember]
		public long CompletedSize { get; set; }

		/// <summary>
		/// The date and time the backup completed
		/// </summary>
		[DataMember]
		public string BackupDate { get; set; }

		/// <summary>
		/// The base location of the files and folders for the backup session
		/// </summary>
		[DataMember]
		public string FolderLocation { get; set; }

        /// <summary>
        /// The generation of the client for the session.
        /// </summary>
        [DataMember]
        public int? ClientGeneration { get; set; }

        /// <summary>
        /// Missing folders are ignored, so calling this more than once does nothing further.
        /// </summary>
        public void DeleteFolder ()
        {
            if ( !FileSystem.DirectoryExists( FolderLocation ) ) return;

            FileSystem.DeleteDirectory( FolderLocation );
            logger.Debug( Resources.Snapshot_session_folder_deleted );
        }
    }
}
