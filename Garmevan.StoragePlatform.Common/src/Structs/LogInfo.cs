/*
 * Carries a log entry either as plain Level, Message and Timestamp values or wrapped around an
 * NLog event, and produces its text through a layout when one is supplied.
 */
using Newtonsoft.Json;
using NLog;
using NLog.Layouts;
using System;

namespace Garmevan.StoragePlatform.Common.Structs
{
    public class LogInfo
    {
        private readonly LogEventInfo logEvent;

        public string Level { get; set; }
        public string Message { get; set; }
        public DateTime Timestamp { get; set; }

        public LogInfo() { }
        
        public LogInfo(LogEventInfo logEvent)
        {
            this.logEvent = logEvent;
        }

        /// <summary>
        /// Without a layout, returns Message; with a layout, renders the event passed to the
        /// constructor and ignores Message, and the parameterless constructor leaves that event
        /// null.
        /// </summary>
        public string GetFormattedMessage(Layout layout)
        {
            if (layout != null)
            {
                return layout.Render(this.logEvent);
            }
            else
            {
                return Message;
            }
        }
    }
}
