using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Events;
using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.StoragePlatform.Common.Structs;
using Garmevan.StoragePlatform.StorageServer.Interface;
using NLog;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.FileSystem;
using static Renvinex.Utilities.Storage;
using Renvinex.Utilities.Strings;
using Renvinex.Utilities.Settings;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Garmevan.StoragePlatform.StorageServer.Sys.Server;
using Garmevan.StoragePlatform.Common.Sys.Server;
using static Garmevan.StoragePlatform.StorageServer.Properties.Resources;
using Renvinex.Utilities;
using Renvinex.Utilities.Streams;

namespace Garmevan.StoragePlatform.StorageServer
{
    /// <summary>Server parts of Event Callback channel management and handling</summary>
    public class SSEventManager : SPEventManager, ISSEventManager
    {
        private static readonly new Logger _logger = LogManager.GetCurrentClassLogger();
        private readonly IServerStatus _serverStatus;

        /// <summary>Gets a reference to the server's ActivityManager instance</summary>
        private IActivityManager ActivityManager { get; }

        public SSEventManager(IServerStatus serverStatus, IActivityManager activityManager)
        {
            _serverStatus = serverStatus;
            this.ActivityManager = activityManager;
        }

        protected override ILogger Logger => _logger;

        /// <summary>Mark the status of the EventChannel as no longer active</summary>
        public void SetEventCallbackInactive()
        {
            if (IsEventCallbackActive)
            {
                IsEventCallbackActive = false;
                _logger.Warn(Event_channel_closed);
            }
        }

        /// <summary>Event Callback: OnEventAvailable</summary>
        /// <returns>The BaseEventArgs for the next event to be processed</returns>
        /// <exception cref="System.Exception"> can occur when callback function fails</exception>
        public BaseEventArgs OnEventAvailable(string lastEvent)
        {
            // Any failure is logged at debug level and rethrown, so the caller of the callback
            // sees the exception, including the one thrown when the service is stopping.
            try
            {
                // Mark the status of the EventChannel as active
                if (!IsEventCallbackActive)
                {
                    // The setup steps below run only on the transition from inactive to active,
                    // and the flag is set last, so a failure in any of them leaves the channel
                    // inactive and they are retried on the next call.
                    _logger.Info(Event_channel_to_x_is_now_open, "AccountServer");

                    // store the activity in order to force activity event
                    ActivityManager.IsDirty = true;

                    // Keys are fetched before legacy accounts are checked, so they are available
                    // for unlocking during any upgrade; failures are swallowed inside, so this
                    // never stops the channel from opening.
                    GetKeysFromMirror(null);

                    CheckForLegacyAccountsToUpgrade();

                    IsEventCallbackActive = true;
                }

                // Queue a StartupEventArgs when we have not had any activity for a long time
                if ((DateTime.UtcNow - SSGlobals.Settings.CallbackChannelLastActivity).TotalDays > AppDotConfig.GetAppSetting("DeleteEventsOlderThanDays", 14))
                    QueueEvent(new StartupEventArgs { Version = Garmevan.StoragePlatform.Common.Globals.Version.ToString() }); // Also update SSTaskManager.StartStorageServer()

                // Check to see if an eventfile has arrived but may not have been processed earlier
                BaseEventArgs nextEventArgs = CheckEventQueue(lastEvent);

                // Counts passes through the wait loop below; with a wait of about 900ms per idle
                // pass, 67 passes come to roughly one minute before an activity event is forced.
                int count = 0;

                do
                {
                    // Get out if service stopping
                    if (_serverStatus.StopInProgress)
                        throw new Exception("StorageServer service has been stopped.");

                    // The counter is never reset inside the loop, so once it reaches 67 every
                    // later pass in the same call also sends activity.
                    count++;

                    // If there are no pending events, sleep 
                    if (nextEventArgs == null)
                    {
                        // Wait 900ms for a new event to arrive
                        _serverStatus.CancellationToken.WaitHandle.WaitOne(900);

                        // If there were no pending events found initially, we need to check if there are any events now
                        nextEventArgs = CheckEventQueue(lastEvent);
                    }

                    // Send pending activity in on of the following situations...
                    if (ActivityManager.IsDirty                                 // SS activity has changed
                        || ActivityManager.QueuedActivity.Count != QueuedActivity   // Number of SS queued items has changed
                        || count >= 67)                                             // About every minute when waiting for an event - also refreshes QueuedActivity
                    {
                        // The count is stored before the event is built, so the next pass compares
                        // against this snapshot and only a change in queued items triggers another
                        // activity event.
                        QueuedActivity = ActivityManager.QueuedActivity.Count;

                        // The activity list is the current activity followed by the queued items,
                        // for example 3 active and 2 queued give a list of 5.
                        ActivityEventArgs activityEventsArgs = new ActivityEventArgs
                        {
                            MirrorActive = SSGlobals.IsMirrorActive,
                            RollupActive = SSGlobals.IsRollupActive,
                            ActivityList = ActivityManager.ActivityList.Append<ActivityItem>(ActivityManager.QueuedActivity.Values.ToArray())
                        };

                        // If there is also another event, set the activity event to be embedded in that event 
                        if (nextEventArgs != null)
                            nextEventArgs.ActivityEvent = activityEventsArgs;
                        else
                            nextEventArgs = activityEventsArgs;
                    }

                    // Note that the server has been active, should be present even if EventChannel is not active, used to delete old events
                    SSGlobals.Settings.CallbackChannelLastActivity = DateTime.UtcNow;

                    // Until we find the next event
                } while (nextEventArgs is null);

                return nextEventArgs;
            }
            catch (Exception ex)
            {
                _logger.Debug(ex, "Event Callback: OnEventAvailable: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Add an event to the queue not to be processed until the given delay time elapses.
        /// </summary>
        /// <param name="eventArgsToQueue">The BaseEventArgs to be queued</param>
        /// <param name="delayTime">The TimeSpan that the event should be delayed before being processed</param>
        public string QueueEvent(BaseEventArgs eventArgsToQueue, TimeSpan delayTime = new TimeSpan())
        {
            // Don't write PerformanceEvents if callback channel is not open
            if (!IsEventCallbackActive && eventArgsToQueue is PerformanceEventArgs)
            {
                // Performance events are dropped outright rather than queued while the channel is
                // closed, so they cannot pile up; the return value is null and no file is written.
                _logger.Trace("Ignoring event {0}, event channel is not active.", eventArgsToQueue);
                return null;
            }

            // Don't write any event if callback channel has not been open for a certain amount of time
            int deleteOldEventsDays = AppDotConfig.GetAppSetting("DeleteEventsOlderThanDays", 30);

            // With the default of 30 days, an event queued at 12:00 UTC is dropped if the channel
            // was last active more than 30 days before that moment.
            DateTime olderThanGivenDays = DateTime.UtcNow.AddDays(-deleteOldEventsDays);

            Type eventType = eventArgsToQueue.GetType();

            // The last activity time is set to now at startup when it has never been set, so a
            // fresh install does not reject events here.
            if (SSGlobals.Settings.CallbackChannelLastActivity < olderThanGivenDays)
            {
                _logger.Debug("Ignoring {0}, event channel was not opened for more than {1} days.", eventType.FullName, deleteOldEventsDays);
                return null;
            }

            // Store the current OperationId in the eventArgs
            if (string.IsNullOrEmpty(eventArgsToQueue.OperationId))
                eventArgsToQueue.OperationId = System.Diagnostics.Activity.Current?.Id;

            // The name starts with the creation time, zero-padded to a fixed width, so sorting
            // names as text orders events by creation time; the GUID keeps names unique when two
            // events share a timestamp.
            string createNewEvent = eventArgsToQueue.CreateTime.ToString("yyMMddHHmmssffffff") + Guid.NewGuid().ToString() + "." + eventType.FullName;

            // Check for duplicate account settings event if this event pertains to an account
            if (eventArgsToQueue is AccountSettingsEventArgs && ((AccountSettingsEventArgs)eventArgsToQueue).Settings == null)
            {
                // Account settings requests without settings are named by account GUID only, so
                // there is at most one pending request per account in the queue.
                createNewEvent = ((AccountSettingsEventArgs)eventArgsToQueue).AccountGuid + "." + eventType.FullName;
                // Accept that we might have a duplicate SendAccountSettingsArgs in the queue
                if (File.Exists(Formatting.CombinePath(SSGlobals.Settings.EventQueuePath, createNewEvent)))
                {
                    // Do not write a duplicate account settings event file that the EventCallback may never delete 
                    return null;
                }
            }

            string eventPath = Formatting.CombinePath(SSGlobals.Settings.EventQueuePath, createNewEvent);
            eventArgsToQueue.FileName = createNewEvent;

            try
            {
                // CreateNewMode makes creation fail if the file already exists, so an existing
                // event file is never overwritten; the exception is logged and rethrown.
                using (FileStream tempFile = FileSystem.OpenFile(eventPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    tempFile.Serialize(eventArgsToQueue);

                    // The write time is pushed into the future while the handle is still open,
                    // because closing it after a later write would reset the time to now.
                    if (delayTime != TimeSpan.Zero)
                    {
                        // Combine current UTC time in the future with how long to delay the event processing
                        DateTime futureProcessingTime = DateTime.UtcNow.Add(delayTime);

                        // Set LastWriteTimeUtc far enough in the future so that the event callback does not process this event just yet
                        FileSystem.SetLastWriteTimeUtc(tempFile.GetHandleSafely(), futureProcessingTime);
                    }
                }
                _logger.Trace("Event {0} was queued in the event queue", createNewEvent);


                // Delay a little more between events
                Thread.Sleep(10);
            }
            catch (Exception e)
            {
                _logger.Error(e, "Could not queue event {0}".FormatWith(createNewEvent));
                throw;
            }

            // Returns the full path of the new file, and null when the event was skipped.
            return eventPath;
        }

        /// <summary>Get keys from MirrorServer, so that we have them available for unlocking when upgrading, etc.</summary>
        private void GetKeysFromMirror(CallContext callContext)
        {
            // Without a configured mirror address there is nothing to fetch; mirroring being
            // disabled does not matter here, since the proxy is taken even when disabled.
            if (SSGlobals.Settings.MirrorIPAndPort.IsNullOrEmpty())
                return;

            try
            {
                IStorageServerService ibcMirror = SSGlobals.GetMirrorProxyEvenIfDisabled<IStorageServerService>(true);

                if (ibcMirror == null)
                    return;

                // Key retrieval is declared on the common service interface, so the storage server
                // proxy is cast to that interface.
                var keys = ibcMirror.GetKeys(callContext);

                // An empty result leaves the keys already held unchanged.
                if (keys.Count > 0)
                {
                    _logger.Info(Retrieved_x_from_MirrorServer, keys.Count.QuantStr(key));

                    SSGlobals.DataKeyManager.SetKeys(keys);
                }
            }
            catch (Exception ex)
            {
                string msg = $"Unable to retrieve keys from mirror: {ex.Message}";
                _logger.Debug(ex, msg);
            }
        }

        /// <summary>Queue an event to send any account GUIDs to server if any legacy account names are found</summary>
        private void CheckForLegacyAccountsToUpgrade()
        {
            var legacyAccountNames = GetLegacyAccountNames(false);

            if (legacyAccountNames.Count > 0)
                QueueEvent(new SendAccountGuidsArgs { GroupAccountNames = legacyAccountNames });
        }

        /// <summary>
        /// Account folders whose names contain an underscore are treated as legacy; returns an
        /// empty list when no volume has any.
        /// </summary>
        private List<string> GetLegacyAccountNames(bool includePaths)
        {
            List<string> results = new List<string>();

            // Get all directories in any of the storage locations for which the name contains an underscore
            var folders = from volume in SSGlobals.Settings.StorageVolumes
                          from account in FileSystem.GetEntries(
                              volume,
                              ReturnDirectories.OnlyDirectories, 
                              SearchOption.TopDirectoryOnly, 
                              info => info.Name.IndexOf('_') >= 0)
                          select includePaths ? account.FullPath : account.Name;

            results.AddRange(folders);

            return results;
        }
    }
}
