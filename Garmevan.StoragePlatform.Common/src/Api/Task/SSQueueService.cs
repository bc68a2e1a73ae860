/*
 * Lists the storage server's queued tasks through the Api path inherited from QueueService,
 * passing whether completed tasks are included.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Garmevan.StoragePlatform.Common.DataTransferObjects;

namespace Garmevan.StoragePlatform.Common.api.Task
{
  /// <inheritdoc />
  public class SSQueueService : QueueService, ISSQueueService
  {
    /// <inheritdoc />
    public SSQueueService(string hostName, int? port, string username, string password, bool secure) : base(hostName, port, username, password, secure)
    {
    }

    /// <inheritdoc />
    public System.Threading.Tasks.Task<IEnumerable<dtoTaskGet<Enums.StorageServerTasks>>> TaskQueue(bool includeCompleted = true)
    {
      // Written as lowercase literals, because bool.ToString() would produce "True" or "False".
      var queryParams = new Dictionary<string, string>
      {
        { "includeCompleted", includeCompleted ? "true" : "false" }
      };

      // Get the current tasks, including completed tasks only when requested
      return HttpGetRequest<IEnumerable<dtoTaskGet<Enums.StorageServerTasks>>>(Api, queryParams);
    }
  }
}
