using System;
using System.Collections.Generic;
using Garmevan.StoragePlatform.Common.Enums;

namespace Garmevan.StoragePlatform.Common.DataTransferObjects
{
    /// <summary>A queued task as the task API (api/task/Queue) returns it.</summary>
    public class dtoTaskGet<T> where T : struct
    {
        public string TaskId { get; set; }
        public T TaskType { get; set; }
        public DateTime TimeQueued { get; set; }
        public DateTime TimeScheduled { get; set; }
        public TaskStatus Status { get; set; }
        public DateTime? TimeStarted { get; set; }
        public TimeSpan? Duration { get; set; }
        public Dictionary<string, string> Parameters { get; set; }
    }

    /// <summary>A task to queue through the task API, by the name of its type.</summary>
    public class dtoTaskPost
    {
        public string TaskType { get; set; }
        public Dictionary<string, string> Parameters { get; set; }
        public DateTime? TimeScheduled { get; set; }
    }

    /// <summary>A task to queue through the task API, by its type (its name or number).</summary>
    public class dtoTaskPost<T> where T : struct
    {
        [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
        public T TaskType { get; set; }
        public Dictionary<string, string> Parameters { get; set; }
        public DateTime? TimeScheduled { get; set; }
    }

    /// <summary>The id and location of a queued task.</summary>
    public class dtoTaskCreated
    {
        public string TaskId { get; set; }
        public string Location { get; set; }
    }
}
