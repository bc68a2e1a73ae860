/*
 * Client for a task queue web endpoint, built on BaseWebService. QueueTask posts a task as JSON
 * and returns the id the server assigns, and GetTasks fetches one task by id. Both use the
 * relative Api path, which defaults to "api/task/Queue" and can be replaced.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Garmevan.StoragePlatform.Common.DataTransferObjects;
using Newtonsoft.Json;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.Common.api.Task
{
  /// <inheritdoc />
  public class QueueService : BaseWebService, IQueueService
  {
    private string api;

    /// <inheritdoc />
    public string Api
    {
      get => api;
      set
      {
        if (value == null)
        {
          throw new ArgumentNullException(nameof(Api));
        }

        // Slashes of both kinds are trimmed from each end, so "/api/task/Queue/" is stored as
        // "api/task/Queue" and joins with "/{taskId}" without a doubled separator.
        api = value.Trim('\\', '/');
      }
    }

    /// <constructor />
    public QueueService(string hostName, int? port, string username, string password, bool secure) : base(hostName, port, username, password, secure)
    {
      Api = "api/task/Queue";
    }

    /// <inheritdoc />
    public async System.Threading.Tasks.Task<string> QueueTask(string taskType, Dictionary<string, string> args, DateTime? scheduledTime = null, byte[] dataKey = null)
    {
      // The key is hex-encoded into a "DataKey" parameter. A caller's dictionary is modified in
      // place, and any existing DataKey entry is overwritten.
      if (dataKey != null)
      {
        if (args == null)
        {
          args = new Dictionary<string, string>
          {
            {
              "DataKey", Conversion.ToHex(dataKey)
            }
          };
        }
        else
        {
          args["DataKey"] = Conversion.ToHex(dataKey);
        }
      }

      var model = new dtoTaskPost
      {
        TaskType = taskType,
        Parameters = args,
        TimeScheduled = scheduledTime
      };

      // The server's reply is read as dtoTaskCreated, and only its TaskId is returned.
      var result = await HttpPostRequest<dtoTaskCreated>(
        Api,
        Conversion.ToStream(JsonConvert.SerializeObject(model)),
        "application/json");

      return result.TaskId;
    }

    /// <inheritdoc />
    public System.Threading.Tasks.Task<dtoTaskGet<T>> GetTasks<T>(string taskId) where T : struct
    {
      return HttpGetRequest<dtoTaskGet<T>>(
        $"{Api}/{taskId}");
    }
  }
}
