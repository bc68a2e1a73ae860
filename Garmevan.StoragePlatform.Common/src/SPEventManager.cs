/*
 * Implements a file-based event queue in Globals.BaseSettings.EventQueuePath, with one serialized
 * BaseEventArgs per file whose name contains ".Garmevan.StoragePlatform.Common.Events.".
 * CheckEventQueue hands out at most one event per call. It first deletes the file the caller names
 * as the last one it handled, so the caller passes back the previous event's FileName on the next
 * call. CleanEventQueue separately deletes event files left unchanged for a configured number of
 * days. A static lock serializes CheckEventQueue across all instances in the process.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using Garmevan.StoragePlatform.Common.Events;
using NLog;
using Renvinex.Utilities;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.FileSystem;
using Renvinex.Utilities.Settings;
using Renvinex.Utilities.Streams;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.Common
{
  public abstract class SPEventManager : Interface.ISPEventManager
  {
    protected static int QueuedActivity;

    protected abstract ILogger Logger { get; }
    private static readonly object _eventLock = new object();

    public static bool IsEventCallbackActive { get; protected set; }

    public BaseEventArgs CheckEventQueue(string lastEvent)
    {
      // Acknowledging the last event and choosing the next one under one static lock, together
      // with the write-time bump below, keeps callers in this process from receiving the same file
      // within a minute.
      lock (_eventLock)
      {
        // lastEvent is a file name relative to the queue folder; null or empty means there is
        // nothing to acknowledge.
        if (!lastEvent.IsNullOrEmpty())
        {
          if (Path.GetExtension(lastEvent) != ".PerformanceEventArgs")
          {
            Logger.Debug("Deleting event " + lastEvent);
          }
          Storage.DeleteFile(Formatting.CombinePath(Globals.BaseSettings.EventQueuePath, lastEvent));
        }
        var eventFiles = Storage.FileSystem.GetEntries(Globals.BaseSettings.EventQueuePath, ReturnDirectories.None, SearchOption.TopDirectoryOnly, file => file.Name.Contains(".Garmevan.StoragePlatform.Common.Events."));
        foreach (var file in eventFiles)
        {
          try
          {
            BaseEventArgs eventArgs;
            var fileName = file.FullPath;
            // A listed size of zero may belong to a file still being written. The file is reopened
            // and deleted only if it is still empty. If it has grown, it falls through to normal
            // reading; if it cannot be opened, it is skipped until a later call.
            if (file.Size == 0)
            {
              try
              {
                using (var fileStream = Storage.CreateFileWithDeleteRights(fileName, FileMode.Open))
                  if (fileStream.Length == 0)
                  {
                    Logger.Debug("Deleting 0 byte event file {0}", fileName);
                    Storage.FileSystem.DeleteOpenFileOnClose(fileStream.SafeFileHandle, fileName);
                    fileStream.Close();
                    Storage.DeleteFile(fileName, ignoreError: false);
                    continue;
                  }
              }
              catch (Exception e)
              {
                Logger.Debug(e, "Could not read 0 byte file {0}: IOException {1}", file.FullPath, e.Message);
                continue;
              }
            }
            // With the write-time bump below, this hides a handed-out event for about one minute;
            // if the caller never acknowledges it, the same file is offered again after that.
            if (file.LastWriteTimeUtc > DateTime.UtcNow) //Skip a file with a last write time in the future
              continue;

            using (var fileStream = Storage.ReadFile(fileName, FileShare.ReadWrite))
            {
              try
              {
                // The default Deserialize extension is tried first; on any failure the stream is
                // rewound and read again with BinaryFormatter, limited by EventTypeBinder.
                eventArgs = fileStream.Deserialize<BaseEventArgs>();
              }
              catch (Exception)
              {
                //Attempt again using binary formatter
                fileStream.Position = 0;
                var binaryFormatter = new BinaryFormatter { Binder = new EventTypeBinder() };
                eventArgs = (BaseEventArgs)binaryFormatter.Deserialize(fileStream);
              }
            }

            Logger.Trace("Sending event " + file.Name);
            // Filling FileName from the file's own name gives the caller the value to pass back as
            // lastEvent.
            if (eventArgs.FileName == null)
              eventArgs.FileName = file.Name;
            // Example: a file handed out at 12:00 UTC gets a write time of 12:01 and is skipped by
            // the future-time check until then.
            File.SetLastWriteTimeUtc(file.FullPath, DateTime.UtcNow.AddMinutes(1));
            return eventArgs;
          }
          catch (SerializationException e)
          {
            Logger.Error(e, "Could not read file {0}: SerializationException {1}", file.FullPath, e.Message);
            Directory.CreateDirectory(Formatting.CombinePath(Globals.BaseSettings.EventQueuePath, "Error"));
            Storage.MoveFile(file.FullPath, Formatting.CombinePaths(Globals.BaseSettings.EventQueuePath, "Error", file.Name));
          }
          catch (InvalidDataContractException e)
          {
            Logger.Error(e, "Could not read file {0}: InvalidDataContractException {1}", file.FullPath, e.Message);
            Directory.CreateDirectory(Formatting.CombinePath(Globals.BaseSettings.EventQueuePath, "Error"));
            Storage.MoveFile(file.FullPath, Formatting.CombinePaths(Globals.BaseSettings.EventQueuePath, "Error", file.Name));
          }
          catch (IOException e)
          {
            Logger.Debug(e, "Could not read file {0}: IOException {1}", file.FullPath, e.Message);
          }
          catch (Exception e)
          {
            Logger.Error(e, "Could not read file {0}: {1}", file.FullPath, e.Message);
          }
        }
      }
      return null;
    }

    /// <summary>
    /// Resolves each type named in a BinaryFormatter stream. For any type that cannot be loaded or
    /// is not allowed it throws SerializationException, which sends the file to the Error folder.
    /// </summary>
    private sealed class EventTypeBinder : SerializationBinder
    {
      public override Type BindToType(string assemblyName, string typeName)
      {
        var type = Type.GetType(typeName + ", " + assemblyName);
        if (type == null || !IsAllowed(type))
          throw new SerializationException("Type not permitted in event file: " + typeName);
        return type;
      }

      /// <summary>
      /// Allows arrays of allowed elements, any type from the event or indexing assemblies,
      /// primitives, enums, string, decimal, DateTime, TimeSpan and Guid. It also allows
      /// core-library generics in System.Collections.Generic, or Nullable&lt;&gt;, when all type
      /// arguments are allowed: List&lt;string&gt; passes, but Dictionary&lt;string, object&gt;
      /// fails on object.
      /// </summary>
      private static bool IsAllowed(Type type)
      {
        if (type.IsArray)
          return IsAllowed(type.GetElementType());
        if (type.Assembly == typeof(BaseEventArgs).Assembly || type.Assembly == typeof(Indexing.BackupLayoutDetail).Assembly || type.IsPrimitive || type.IsEnum)
          return true;
        if (type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime) || type == typeof(TimeSpan) || type == typeof(Guid))
          return true;
        return type.IsGenericType && type.Assembly == typeof(object).Assembly
               && (type.Namespace == "System.Collections.Generic" || type.GetGenericTypeDefinition() == typeof(Nullable<>))
               && type.GetGenericArguments().All(IsAllowed);
      }
    }

    /// <summary>
    /// Does nothing while an event callback is active. Deletes files last written before now minus
    /// DeleteEventsOlderThanDays (default 30). Because CheckEventQueue moves the write time forward
    /// each time it hands out a file, only files not offered recently age out. The first exception
    /// ends the whole pass and is logged at debug.
    /// </summary>
    public void CleanEventQueue()
    {
      if (IsEventCallbackActive == false)
      {
        try
        {
          var files = Storage.FileSystem.GetEntries(Globals.BaseSettings.EventQueuePath, ReturnDirectories.None, SearchOption.TopDirectoryOnly, file => file.Name.Contains(".Garmevan.StoragePlatform.Common.Events."));
          var days = AppDotConfig.GetAppSetting("DeleteEventsOlderThanDays", 30);
          var lastValidEvent = DateTime.UtcNow.AddDays(-days);
          files.Where(file => file.LastWriteTimeUtc < lastValidEvent).ForEach(file =>
          {
            Logger.Debug("Deleting event " + file.Name);
            Storage.DeleteFile(file.FullPath, ignoreError: false);
          });
        }
        catch (Exception ex)
        {
          Logger.Debug(ex, "Unable to delete old events");
        }
      }
    }
  }
}
