/*
 * Writes a serialized event file into the queue folder by hand and drains it through
 * SPEventManager.CheckEventQueue. Passing null asks for the next queued event. Passing the file
 * name of the event just handled deletes that file before looking again, and null comes back once
 * nothing readable is left.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using Garmevan.StoragePlatform.Common.Events;
using NLog;
using Xunit;

namespace Garmevan.StoragePlatform.Common.Tests
{
    /// <summary>
    /// The event queue (<see cref="SPEventManager"/>): an event written to the queue folder is read
    /// back, and is deleted once it was sent.
    /// </summary>
    public class EventQueueTests : CommonTestContext
    {
        private class EventManager : SPEventManager
        {
            protected override ILogger Logger { get; } = LogManager.GetLogger(nameof(EventQueueTests));
        }

        private string WriteEvent(BaseEventArgs eventArgs)
        {
            // The name is a new guid, a dot and the event's full type name, the same shape the
            // error test builds by hand.
            string name = Guid.NewGuid() + "." + eventArgs.GetType().FullName;
            using (var file = File.Create(Path.Combine(Settings.EventQueuePath, name)))
            {
                new DataContractSerializer(typeof(BaseEventArgs)).WriteObject(file, eventArgs);
            }

            return name;
        }

        [Fact]
        public void QueuedEventIsReadBackThenDeletedOnceSent()
        {
            var eventManager = new EventManager();
            string name = WriteEvent(new StartupEventArgs { Version = "26.5.14.14139" });

            var read = Assert.IsType<StartupEventArgs>(eventManager.CheckEventQueue(null));
            Assert.Equal("26.5.14.14139", read.Version);
            // ServerGuid was never set on the written event, yet it must come back equal to the
            // guid CommonTestContext put in the settings.
            Assert.Equal(Settings.ServerGuid, read.ServerGuid);
            Assert.Equal(name, read.FileName);

            Assert.Null(eventManager.CheckEventQueue(read.FileName));
            Assert.False(File.Exists(Path.Combine(Settings.EventQueuePath, name)));
        }

        [Fact]
        public void UnreadableEventIsMovedToTheErrorFolder()
        {
            var eventManager = new EventManager();
            string name = Guid.NewGuid() + ".Garmevan.StoragePlatform.Common.Events.StartupEventArgs";
            File.WriteAllText(Path.Combine(Settings.EventQueuePath, name), "<not an event/>");

            Assert.Null(eventManager.CheckEventQueue(null));
            // A file that doesn't deserialize keeps its name but is moved into an "Error"
            // subfolder of the queue.
            Assert.True(File.Exists(Path.Combine(Settings.EventQueuePath, "Error", name)));
        }
    }
}
