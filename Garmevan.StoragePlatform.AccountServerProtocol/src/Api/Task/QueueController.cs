/*
 * Exposes the account server's task queue under api/task/Queue, reusing the generic queue
 * controller for AccountServerTasks. Queuing is handed to the task manager with the posted type,
 * parameters and scheduled time. Reading a task by id goes through the base class's GetTaskCommon.
 */
using System;
using Garmevan.StoragePlatform.AccountServer.Interfaces;
using Garmevan.StoragePlatform.Common.DataTransferObjects;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Api.Task;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Garmevan.StoragePlatform.AccountServerProtocol.Api.Task
{
    [Route("api/task/[controller]")]
    public class QueueController : QueueControllerBase<AccountServerTasks>
    {
        /// <summary>
        /// Kept here as well as passed to the base, so QueueTask can call it directly.
        /// </summary>
        private IASTaskManager TaskManager { get; }

        public QueueController(IASTaskManager taskManager) : base(taskManager)
        {
            TaskManager = taskManager;
        }

        /// <summary>
        /// Returns the Guid that the task manager gives back for the queued task.
        /// </summary>
        protected override Guid QueueTask (dtoTaskPost<AccountServerTasks> task)
        {
            return TaskManager.QueueTask (task.TaskType, task.Parameters, task.TimeScheduled);
        }

        [Authorize (Roles = "admin, mirror, groupadmin")]
        [ProducesResponseType (typeof(dtoTaskGet<AccountServerTasks>), 200)]
        [HttpGet ("{id}", Name = "Task")]
        public IActionResult GetTasks (string id)
        {
            return GetTaskCommon (id);
        }
    }
}
