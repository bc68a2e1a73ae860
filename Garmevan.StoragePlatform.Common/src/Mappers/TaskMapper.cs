/*
 * Extension methods that copy task information into the transfer object, either with every field
 * or with only the status fields. Both dereference taskInfo without checks, so a null argument
 * throws NullReferenceException.
 */
using Garmevan.StoragePlatform.Common.DataContracts;
using Garmevan.StoragePlatform.Common.DataTransferObjects;
namespace Garmevan.StoragePlatform.Common.Mappers
{
    public static class TaskMapper
    {
        public static dtoTaskGet<T> ToDtoTaskGet<T>(this TaskInfo<T> taskInfo) where T : struct
        {
            var dtoTask = new dtoTaskGet<T>
            {
                TaskId = taskInfo.TaskId.ToString(),
                TaskType = taskInfo.TaskType,
                TimeQueued = taskInfo.TimeQueued,
                TimeScheduled = taskInfo.TimeScheduled,
                Status = taskInfo.Status,
                TimeStarted = taskInfo.TimeStarted,
                Duration = taskInfo.Duration,
                Parameters = taskInfo.Parameters
            };
            return dtoTask;
        }

        /// <summary>
        /// Only type, queue and schedule times, and status are copied. TaskId, TimeStarted,
        /// Duration and Parameters keep their default values.
        /// </summary>
        public static dtoTaskGet<T> ToDtoTaskStatusGet<T>(this TaskInfo<T> taskInfo) where T : struct
        {
            var dtoTask = new dtoTaskGet<T>
            {
                TaskType = taskInfo.TaskType,
                TimeQueued = taskInfo.TimeQueued,
                TimeScheduled = taskInfo.TimeScheduled,
                Status = taskInfo.Status
            };
            return dtoTask;
        }
    }
}
