using System;
using System.IO;
using System.Collections.Generic;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.StorageServer.Tasks.Gen3.Backup;
using Renvinex.Utilities;
using Garmevan.StoragePlatform.StorageServer;
using Garmevan.StoragePlatform.StorageServer.Interface;

namespace Garmevan.StoragePlatform.StorageServer.Tasks
{
    /// <summary>
    /// Delta/dupe block stats for index files
    /// </summary>
    public class DeltaBlockInfo
    {
        /// <summary>
        /// Size of the blocks in KB
        /// </summary>
        public readonly int BlockSizeKB;
        /// <summary>
        /// Highest number of discrete block for a single file
        /// </summary>
        public long MaxBlocksPerFile;
        /// <summary>
        /// Highest number of discrete blocks for whole chain
        /// </summary>
        public long MaxBlocksPerChain;
        /// <summary>
        /// Highest number of dupe blocks for a single file
        /// </summary>
        public long MaxDupeBlocksPerFile;
        /// <summary>
        /// Highest number of dupe blocks for whole chain
        /// </summary>
        public long MaxDupeBlocksPerChain;
        /// <summary>
        /// Count of all of the blocks
        /// </summary>
        public long TotalBlockCount;
        /// <summary>
        /// Size of all of the blocks
        /// </summary>
        public long TotalBlockSize;
        /// <summary>
        /// Count of all of the matching blocks
        /// </summary>
        public long TotalMatchingBlocks;
        /// <summary>
        /// Size of all of the matching blocks
        /// </summary>
        public long TotalMatchingBlockSize;
        /// <summary>
        /// Count of all of the delta blocks
        /// </summary>
        public long TotalDeltaBlocks;
        /// <summary>
        /// Size of all of the delta blocks
        /// </summary>
        public long TotalDeltaBlockSize;
        /// <summary>
        /// Size of globally unique blocks (indicating dupes when greater than backup size)
        /// </summary>
        public long GloballyUniqueBlockSize;
        /// <summary>
        /// List of globally unique blocks (key by offset on disk and value is size)
        /// </summary>
        public readonly Dictionary<long, int> GloballyUniqueBlocks = new Dictionary<long, int>();

        /// <summary>
        /// Constructs a new instance with the given block size
        /// </summary>
        /// <param name="blockSizeKB">Size of the blocks in KB</param>
        public DeltaBlockInfo(int blockSizeKB)
        {
            // The block size is fixed at construction, while every other statistic is a mutable
            // counter that starts at zero.
            this.BlockSizeKB = blockSizeKB;
        }
    }

    /// <summary>
    /// Calculate delta block info
    /// </summary>
    public class AnalyseIndexes : BackgroundTask
    {
        /// <summary>
        /// The constructor is internal, so these tasks can only be created from inside this
        /// assembly, usually by whatever reads the queued task files.
        /// </summary>
        internal AnalyseIndexes(FileStream taskFile)
            : base(taskFile)
        {
            LogContext["color"] = Globals.BaseSettings.RestoreColor;
            this.activityType = ActivityType.AnalyseIndexes;
            // While this runs, the only other activities allowed are further index analyses and
            // cleanup tasks.
            this.ProhibitAllTasksExcept(ActivityType.AnalyseIndexes, ActivityType.CleanupTask);
        }

        /// <summary>
        /// Get task description
        /// </summary>
        /// <returns>See summary</returns>
        public override string GetTaskDescription()
        {
            return "Index Analysis";
        }

        /// <summary>
        /// task execution logic
        /// </summary>
        public override void Execute()
        {
            // Without a data key the index files cannot be analysed. Execution stops before
            // base.Execute runs, so the task is never marked done and the retry logic in Dispose
            // will queue it again.
            if (this.dataKey == null)
            {
                LogError("Unable to perform index analysis without an encryption key");
                // The missing key has already been logged as an error, so the done message is
                // logged at debug level only.
                SkipDoneMessage = true;
                return;
            }

            base.Execute();
            // The task is marked done only after base.Execute returns. If it throws, isTaskDone
            // stays false and Dispose requeues the task.
            this.isTaskDone = true;
        }
    }
}
