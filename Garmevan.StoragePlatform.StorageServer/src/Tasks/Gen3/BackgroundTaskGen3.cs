using Renvinex.Utilities;
using System;
using System.IO;

namespace Garmevan.StoragePlatform.StorageServer.Tasks.Gen3
{
    /// <summary>
    /// This class represents a Generation 3, background, MirrorServer related task.
    /// </summary>
    public class BackgroundTaskGen3 : BackgroundTask
    {
        /// <summary>
        /// Constructor with no parameters for serialisation.
        /// </summary>
        protected BackgroundTaskGen3()
        {
        }

        /// <summary>
        /// Constructor for resuming a serialised task
        /// </summary>
        /// <param name="fileStream"></param>
        protected BackgroundTaskGen3(FileStream fileStream) : base(fileStream)
        {
        }

        /// <summary>
        /// Only accounts whose generation is below 3 are refused; when no settings are loaded the
        /// check passes.
        /// </summary>
        internal override void CheckGeneration()
        {
            if (this.accountSettings != null && this.accountSettings.Generation < 3)
            {
                throw new ArgumentException("Account generation mismatch, this task can only run on a generation 3 and later account");
            }
        }
    }
}
