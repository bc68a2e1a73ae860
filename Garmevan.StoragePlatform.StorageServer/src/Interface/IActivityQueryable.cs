/*
 * View of a task that the activity manager uses to list it, limit it and stop it. A task exposes
 * identity keys, account and group details, the task types it cannot run alongside or whether it
 * runs exclusively, and its progress through GetStatus.
 */
using System;
using System.Collections.Generic;
using Garmevan.StoragePlatform.Common.Enums;

namespace Garmevan.StoragePlatform.StorageServer.Interface
{
    public interface IActivityQueryable
    {
        Guid? TaskId { get; }

        String TaskKey { get; }

        String SecondaryTaskKey { get; }

        Boolean Hidden { get; }

        Boolean ShowPosition { get; }

        Boolean ShowProgressSpeed { get; }

        DateTime? StartTime { get; set; }

        List<ActivityType> ProhibitedConcurrentTasks { get; }

        Boolean ExclusiveTask { get; }

        String AccountName { get; }

        Int32? AccountId { get; }

        string AccountGroup { get; }

        Int32? GroupId { get; }

        String PeerServer { get; }


        void GetStatus
        (
            out Int64   position,
            out Int64   total,
            out Boolean itemsNotSize,
            out String  message
        );

        /// <summary>
        /// Both overloads take removeFromQueue; the second also takes a reason string.
        /// </summary>
        void Terminate(Boolean removeFromQueue);

        void Terminate(Boolean removeFromQueue, String reason);

        String GetTransferSpeed();


        String GetTaskDescription();

        void TerminateDataVerificationIfRunning();

        void AddAccountToBatch(String guid);

    }
}
