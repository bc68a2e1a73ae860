namespace Garmevan.StoragePlatform.StorageServer
{
    /// <summary>
    /// An item in a backup gui activity list view.
    /// </summary>
    public class ActivityListItem
	{
		/// <summary>
		/// The  Activity.
		/// </summary>
        public Common.Structs.ActivityItem Activity { get; set; }

		/// <summary>
		/// The  task.
		/// </summary>
        public Interface.IActivityQueryable Task { get; set; }
	}
}
