/*
 * Adapts the shared task queue controller to storage server tasks. Queued tasks go to the injected
 * task manager, tagged with the account GUID taken from their parameters. A supplied data key is
 * stored as bytes in SSGlobals.DataKeyCache under that account GUID.
 */
using System;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Garmevan.StoragePlatform.Common.DataTransferObjects;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Api.Task;
using Garmevan.StoragePlatform.StorageServer;
using Garmevan.StoragePlatform.StorageServer.Interface;
using Renvinex.Utilities.Strings;
using System.Collections.Generic;

namespace Garmevan.StoragePlatform.StorageServerProtocol.Api.Task
{
    [Route("api/task/[controller]")]
    public class QueueController : QueueControllerBase<StorageServerTasks>
    {
        private ISSTaskManager TaskManager { get; }

        public QueueController(ISSTaskManager taskManager)
            : base(taskManager)
        {
            TaskManager = taskManager;
        }

        protected override Guid QueueTask(dtoTaskPost<StorageServerTasks> task)
        {
            string accountGuid = null;
            // accountGuid stays null when there are no parameters or no AccountGuid entry, and the
            // task is then queued without an account.
            task.Parameters?.TryGetValue("AccountGuid", out accountGuid);

            return TaskManager.QueueTask(task.TaskType, accountGuid, task.Parameters, task.TimeScheduled);
        }

        protected override void SetDataKey(string dataKey, Dictionary<string, string> taskParameters)
        {
            // Needs both a non-empty key and an AccountGuid parameter. A later key for the same
            // account overwrites the cached bytes.
            if (!string.IsNullOrEmpty(dataKey) && taskParameters.TryGetValue("AccountGuid", out string accountGuid))
            {
                SSGlobals.DataKeyCache[accountGuid] = dataKey.HexToBytes();
            }
        }

        [ProducesResponseType(typeof(dtoTaskGet<StorageServerTasks>), 200)]
        [Authorize(Roles = "admin, mirror")]
        [HttpGet("{id}", Name = "Task")]
        public IActionResult GetTask(string id)
        {
            return GetTaskCommon(id);
        }
    }
}
