namespace Garmevan.StoragePlatform.Common.Api.Task
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using Garmevan.StoragePlatform.Common.DataContracts;
    using Garmevan.StoragePlatform.Common.DataTransferObjects;
    using Garmevan.StoragePlatform.Common.Interface;
    using Garmevan.StoragePlatform.Common.Mappers;
    using Microsoft.AspNetCore.Authorization;
    using Microsoft.AspNetCore.Mvc;

    /// <summary>
    /// The task queue API of a server (api/task/Queue): queue a task, list the tasks, and read one
    /// (the server's controller adds that route, named "Task"). A data key sent with a task is
    /// handed to <see cref="SetDataKey"/> and is not written to the task file.
    /// </summary>
    public abstract class QueueControllerBase<T> : Controller where T : struct, IConvertible
    {
        private readonly ISPTaskManager taskManager;

        protected QueueControllerBase(ISPTaskManager taskManager)
        {
            this.taskManager = taskManager;
        }

        /// <summary>Queues the task on the server; returns its id.</summary>
        protected abstract Guid QueueTask(dtoTaskPost<T> task);

        /// <summary>Keeps the data key that came with a task.</summary>
        protected virtual void SetDataKey(string dataKey, Dictionary<string, string> taskParameters)
        {
        }

        [Authorize(Roles = "admin, mirror")]
        [HttpPost]
        [ProducesResponseType(typeof(dtoTaskCreated), 201)]
        public IActionResult Post([FromBody] dtoTaskPost<T> task)
        {
            if (task == null)
            {
                return BadRequest("No task was sent");
            }

            var parameters = task.Parameters == null
                ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, string>(task.Parameters, StringComparer.OrdinalIgnoreCase);
            if (parameters.TryGetValue("DataKey", out string dataKey))
            {
                parameters.Remove("DataKey");
                SetDataKey(dataKey, parameters);
            }

            task.Parameters = parameters;
            Guid taskId = QueueTask(task);
            var created = new dtoTaskCreated { TaskId = taskId.ToString() };
            created.Location = Url.RouteUrl("Task", new { id = created.TaskId });
            return CreatedAtRoute("Task", new { id = created.TaskId }, created);
        }

        [Authorize(Roles = "admin, mirror")]
        [HttpGet]
        public IActionResult Get(bool includeCompleted = true)
        {
            return Ok(taskManager.GetTasks<T>(includeCompleted).Select(task => task.ToDtoTaskGet()).ToList());
        }

        /// <summary>The task by its id: 400 for an id that is no GUID, 404 for an unknown one.</summary>
        protected IActionResult GetTaskCommon(string id)
        {
            if (!Guid.TryParse(id, out Guid taskId))
            {
                return BadRequest("Invalid task id " + id);
            }

            TaskInfo<T> task = taskManager.GetTask<T>(taskId);
            if (task == null)
            {
                return NotFound();
            }

            return Ok(task.ToDtoTaskGet());
        }
    }
}
