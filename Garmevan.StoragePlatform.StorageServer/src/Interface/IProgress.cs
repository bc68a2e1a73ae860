namespace Garmevan.StoragePlatform.StorageServer
{
    /// <summary>Reports the progress of long work (loading, saving, scanning) to the task that runs it; implemented by Tasks.Base.</summary>
    public interface IProgress
    {
        string ProgressMessage { get; set; }

        void StartProgress(long totalBytesOrItems, bool itemsNotSize = false, string unit = null, bool allowCancellation = true);

        void StopProgress();

        void AdvancePositionThreadSafe(long amount);
    }
}
