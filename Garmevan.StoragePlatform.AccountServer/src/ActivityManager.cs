/*
 * Gathers task activity from every storage server the database lists and stops tasks on them. The
 * three read methods share FromStorageServers, which queries the servers in parallel, each with
 * the "admin" user and that server's admin password. Their answers are merged in no fixed order.
 * GetSSActivitySummary then folds the per-server rows into one total per activity type.
 * CancelActivityItem sends its stop call to every server the same way. A server that fails is
 * logged and skipped, so every result holds only the servers that answered.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using CookComputing.XmlRpc;

using Garmevan.StoragePlatform.AccountServer.Interfaces;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.api.activity;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Structs;

using NLog;

namespace Garmevan.StoragePlatform.AccountServer
{
    /// <summary>
    /// The task activity of the storage servers: each storage server the database lists is asked through its activity
    /// api (api/activity) with its admin credentials; a server that does not answer is logged and left out.
    /// </summary>
    public class ActivityManager : IActivityManager
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly IASServersHelper serversHelper;

        /// <summary>Creates the manager over the servers the database lists.</summary>
        public ActivityManager(IASServersHelper serversHelper)
        {
            this.serversHelper = serversHelper;
        }

        /// <inheritdoc />
        public List<AccountActivity> GetSSActivitySummary()
        {
            // Names that do not parse into ActivityType map to -1 and are dropped. The rest are
            // grouped by type and their counts summed: "Backup" 2 from one server and "Backup" 3
            // from another give one item with ActivityCount 5.
            return FromStorageServers(proxy => proxy.GetTaskActivity())
                .Select(a => Enum.TryParse(a.Activity, out ActivityType type) ? ((int)type, a.ActivityCount) : (-1, 0))
                .Where(a => a.Item1 >= 0)
                .GroupBy(a => a.Item1)
                .Select(g => new AccountActivity { Activity = g.Key, ActivityCount = g.Sum(a => a.Item2) })
                .ToList();
        }

        /// <inheritdoc />
        public IEnumerable<dtoActivityItem> GetSSActivity()
        {
            return FromStorageServers(proxy => proxy.GetTaskActivityDetail(null)).ToList();
        }

        /// <inheritdoc />
        /// <remarks>The storage servers give the progress of each task in every answer.</remarks>
        public Activity[] GetLegacySSActivity(bool showProgress)
        {
            return FromStorageServers(proxy => proxy.GetLegacyTaskActivityDetail(null)).ToArray();
        }

        /// <inheritdoc />
        public void CancelActivityItem(string accountGuid, ActivityType activityType)
        {
            // Every server gets the stop call, with removeFromQueue true. A null account GUID is
            // sent as an empty string. One server failing does not stop the calls to the others.
            Parallel.ForEach(serversHelper.GetStorageServers(), ipPort =>
            {
                try
                {
                    var (host, port) = Split(ipPort);
                    new StorageServerRpcClient(host, port, "admin", ASGlobals.GetAdminPassword(ipPort))
                        .StopTasks((int)activityType, accountGuid ?? string.Empty, true);
                }
                catch (Exception e)
                {
                    logger.Warn("Could not stop {0} on storage server {1}: {2}", activityType, ipPort, e.Message);
                }
            });
        }

        /// <summary>
        /// The bag takes results that parallel threads add at the same time, so the order of
        /// servers is lost. The SelectMany runs over the bag only after Parallel.ForEach has
        /// returned.
        /// </summary>
        private IEnumerable<T> FromStorageServers<T>(Func<SSActivityServiceProxy, IEnumerable<T>> call)
        {
            var results = new ConcurrentBag<IEnumerable<T>>();
            Parallel.ForEach(serversHelper.GetStorageServers(), ipPort =>
            {
                try
                {
                    var (host, port) = Split(ipPort);
                    using (var proxy = new SSActivityServiceProxy(host, port, "admin", ASGlobals.GetAdminPassword(ipPort)))
                    {
                        // ToList reads the answer while the proxy is still open, before the using
                        // block disposes it. A null answer counts as an empty list.
                        results.Add(call(proxy)?.ToList() ?? new List<T>());
                    }
                }
                catch (Exception e)
                {
                    logger.Warn("Could not read the activity of storage server {0}: {1}", ipPort, e.Message);
                }
            });
            return results.SelectMany(r => r);
        }

        private static (string, int) Split(string ipPort)
        {
            var separator = ipPort.LastIndexOf(':');
            return (ipPort.Substring(0, separator), int.Parse(ipPort.Substring(separator + 1)));
        }

        /// <summary>The XML-RPC service of a storage server (https://host:port/RPC2).</summary>
        private sealed class StorageServerRpcClient : SPXmlRpcClient
        {
            public StorageServerRpcClient(string host, int port, string username, string password)
                : base($"https://{host}:{port}/RPC2", username, password)
            {
            }

            /// <summary>
            /// Invoke is given the C# method name, and this attribute supplies the XML-RPC name
            /// service.StopTasks sent to the server.
            /// </summary>
            [XmlRpcMethod("service.StopTasks")]
            public string StopTasks(int activityType, string accountGuid, bool removeFromQueue)
            {
                return (string)Invoke(nameof(StopTasks), activityType, accountGuid, removeFromQueue);
            }
        }
    }
}
