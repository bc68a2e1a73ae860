/*
 * Runs one background thread per storage server listed in the database, each polling that server's
 * event channel through a proxy signed in as admin. The static channels map is shared by all
 * monitor instances and keeps at most one thread per ip:port. A thread removes its own entry when
 * its loop ends, so a later OpenEventChannels call starts a new one. Data erasure results are
 * written to the event queue folder under the event's FileName, and GetDataErasureEvents reads
 * them back by erasure guid.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

using Garmevan.StoragePlatform.AccountServer.Interfaces;
using Garmevan.StoragePlatform.AccountServer.Models;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Events;
using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.StoragePlatform.StorageServer.Sys.Server;

using NLog;

using Renvinex.Utilities;
using Renvinex.Utilities.Streams;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.AccountServer
{
    /// <summary>
    /// Reads the event channel of each registered storage server, one thread per server. The data erasure results it
    /// receives (DataErasureEventArgs) are kept in the account server's event queue; other events are only acknowledged.
    /// </summary>
    public class EventMonitor : IEventMonitor
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>The threads that read the event channels, by ip:port of their storage server.</summary>
        private static readonly ConcurrentDictionary<string, Thread> channels = new ConcurrentDictionary<string, Thread>(StringComparer.OrdinalIgnoreCase);

        private readonly StoragePlatformEntities db;
        private readonly IServerStatus serverStatus;

        /// <summary>Creates the monitor over the database of the servers.</summary>
        public EventMonitor(StoragePlatformEntities db, IServerStatus serverStatus)
        {
            this.db = db;
            this.serverStatus = serverStatus;
        }

        /// <inheritdoc />
        public void OpenEventChannels()
        {
            var storageServer = (int)PresetServerType.StorageServer;
            // The servers are projected and read with ToList before any thread starts, so the
            // query is finished first and each lambda captures its own server.
            foreach (var server in db.BackupServer.Where(s => !s.Deleted && s.ServerTypeId == storageServer).Select(s => new { s.IP, s.Port }).ToList())
            {
                var ipPort = server.IP + ":" + server.Port.ToString(CultureInfo.InvariantCulture);
                var thread = new Thread(() => ReadEvents(server.IP, server.Port, ipPort)) { Name = "Events " + ipPort, IsBackground = true };
                // TryAdd decides which thread owns a channel. If a thread for this ip:port is
                // still registered, the new thread is dropped without being started, so calling
                // this again only reopens channels that closed or were added.
                if (channels.TryAdd(ipPort, thread))
                {
                    thread.Start();
                }
            }
        }

        /// <inheritdoc />
        public IEnumerable<DataErasureEventArgs> GetDataErasureEvents(Guid erasureGuid)
        {
            var results = new List<DataErasureEventArgs>();
            // The search pattern matches files whose names end in "." plus the full type name of
            // DataErasureEventArgs. Each match is opened and deserialized before it is filtered,
            // so the cost grows with the queue.
            foreach (var path in Directory.EnumerateFiles(ASGlobals.Settings.EventQueuePath, "*." + typeof(DataErasureEventArgs).FullName))
            {
                using (var file = File.OpenRead(path))
                {
                    // ErasureGuid is held as text and compared with erasureGuid.ToString(), the
                    // hyphenated form.
                    if (file.Deserialize<BaseEventArgs>() is DataErasureEventArgs erasure && erasure.ErasureGuid.SameText(erasureGuid.ToString()))
                    {
                        results.Add(erasure);
                    }
                }
            }

            return results;
        }

        /// <summary>Asks the storage server for its events until it fails or the account server stops; each event is acknowledged with the next call.</summary>
        private void ReadEvents(string ip, int port, string ipPort)
        {
            try
            {
                // Null on the first call. Afterwards it holds the FileName of the previous event,
                // which acknowledges that event to the server.
                string lastEvent = null;
                // StopInProgress is checked only between calls, so a GetEvent that blocks delays
                // the thread's exit until it returns or fails.
                while (!serverStatus.StopInProgress)
                {
                    BaseEventArgs received;
                    // A new proxy is made for each call, and the admin password for this ip and
                    // port is looked up each time.
                    using (var proxy = SPProxyFactory.Instance.GetProxy<IStorageServerService>(ip, port, "admin", ASGlobals.GetAdminPassword(ip, port)))
                    {
                        received = proxy.GetEvent(lastEvent);
                    }

                    if (received is DataErasureEventArgs erasure)
                    {
                        // The event is written to disk before it is acknowledged by the next
                        // GetEvent. If writing fails, the loop ends without acknowledging the
                        // event.
                        using (var file = Storage.CreateFile(Path.Combine(ASGlobals.Settings.EventQueuePath, received.FileName)))
                        {
                            file.Serialize(received);
                        }

                        logger.Info("Result of Deletion Request {0} received from the StorageServer at {1}", erasure.ErasureGuid, ipPort);
                    }

                    // Every event is acknowledged this way, including events that are not stored.
                    lastEvent = received.FileName;
                }
            }
            catch (Exception e)
            {
                // Any failure, including a lost connection, closes the channel with only a Debug
                // entry. Nothing retries until OpenEventChannels runs again.
                logger.Debug("The event channel of the StorageServer at {0} closed: {1}", ipPort, e.Message);
            }
            finally
            {
                // Removing the entry lets a later OpenEventChannels call start a new thread for
                // this server.
                channels.TryRemove(ipPort, out _);
            }
        }
    }
}
