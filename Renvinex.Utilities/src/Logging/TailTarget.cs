/*
 * An NLog target registered as "Tail" that keeps the most recent log events in memory so callers
 * can page through them or search them. All state is static and shared by every instance, and one
 * reader/writer lock guards it. Write appends an event and drops the oldest once the limit is
 * passed, while offset counts every event ever dropped, so an event's absolute line number is its
 * list index plus offset. GetMessages and Contains take such absolute numbers, and LastLineNo
 * gives the number just after the newest event.
 */
using NLog;
using NLog.Targets;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;

namespace Renvinex.Utilities.Logging
{
    [Target("Tail")]
    public sealed class TailTarget : TargetWithLayout
    {
        /// <summary>
        /// Shared cap on retained events; the list's initial capacity is sized from its starting
        /// value.
        /// </summary>
        private static int maxTailLength = 200;
        private static readonly List<LogEventInfo> _list = new List<LogEventInfo>(maxTailLength + 1);
        /// <summary>
        /// Each acquisition waits up to 1000 ms; on timeout ReaderWriterLock throws, which Write
        /// swallows and the other members let propagate.
        /// </summary>
        private static readonly ReaderWriterLock rwLock = new ReaderWriterLock();
        /// <summary>
        /// Refers to the most recently constructed instance, since each constructor call overwrites
        /// it.
        /// </summary>
        public static TailTarget Instance;
        public static bool showstackTrace = false;

        /// <summary>
        /// Number of events removed from the front of the list so far, by trimming or by Clear; it
        /// never decreases, which keeps absolute line numbers stable.
        /// </summary>
        private static long offset;

        public TailTarget()
        {
            TailTarget.Instance = this;
        }

        public int MaxTailLength
        {
            get
            {
                return maxTailLength;
            }
            set
            {
                // Only lowering the limit trims: the oldest events are removed until the count
                // fits, each one advancing offset so existing line numbers stay valid. Raising the
                // limit just lets the list grow on later writes.
                if (value < maxTailLength)
                {
                    rwLock.AcquireWriterLock(1000);
                    try
                    {
                        //Trim back list to a max size equal to newMaxSize
                        while (_list.Count > value)
                        {
                            _list.RemoveAt(0);
                            offset++;
                        }
                    }
                    finally
                    {
                        rwLock.ReleaseWriterLock();
                    }
                }

                maxTailLength = value;
            }
        }

        /// <summary>
        /// Empties the buffer while keeping numbering continuous, and returns the new offset, which
        /// is also the line number the next event will get. Example: offset 50 with 200 events
        /// returns 250.
        /// </summary>
        public long Clear()
        {
            rwLock.AcquireWriterLock(1000);
            try
            {
                offset += _list.Count;
                _list.Clear();
            }
            finally
            {
                rwLock.ReleaseWriterLock();
            }

            return offset;
        }

        protected override void Write(LogEventInfo logEvent)
        {
            try
            {
                rwLock.AcquireWriterLock(1000);
                try
                {
                    // At most one event needs removing per write because the list never exceeds
                    // the limit beforehand. Any exception, including a lock timeout, silently
                    // drops the event.
                    _list.Add(logEvent);

                    //Trim back list to a max size equal to newMaxSize
                    if (_list.Count > maxTailLength)
                    {
                        _list.RemoveAt(0);
                        offset++;
                    }
                }
                finally
                {
                    rwLock.ReleaseWriterLock();
                }
            }
            catch (Exception)
            {
            }
        }

        public long Offset
        {
            get { return offset; }
        }

        /// <summary>
        /// Absolute number just past the newest event; passing it to GetMessages later returns only
        /// the events written since.
        /// </summary>
        public long LastLineNo
        {
            get { return (_list.Count + offset); }
        }

        /// <summary>
        /// Returns a copied array of events from absolute line fromLine onward, so callers can
        /// enumerate it without holding the lock; returns null when there is nothing at or after
        /// that line, or on any failure.
        /// </summary>
        public IEnumerable<LogEventInfo> GetMessages(long fromLine)
        {
            IEnumerable<LogEventInfo> list = null;
            try
            {
                rwLock.AcquireReaderLock(1000);
                try
                {
                    // A negative fromLine means everything retained. Otherwise the absolute number
                    // becomes a list index, and numbers older than the retained window clamp to 0.
                    // Example: offset 300, 200 events, fromLine 450 gives index 150 and returns 50
                    // events.
                    if (fromLine < 0)
                    {
                        fromLine = 0;
                    }
                    else
                    {
                        fromLine -= offset;
                        if (fromLine < 0)
                        {
                            fromLine = 0;
                        }
                    }
                    if (fromLine < _list.Count)
                    {
                        if (fromLine == 0)
                        {
                            list = _list.ToArray();
                        }
                        else
                        {
                            LogEventInfo[] arry = new LogEventInfo[_list.Count - fromLine];
                            _list.CopyTo((int)fromLine, arry, 0, arry.Length);
                            list = arry;
                        }
                    }
                    else
                    {
                        list = null;
                    }
                }
                finally
                {
                    rwLock.ReleaseReaderLock();
                }
            }
            catch (Exception)
            {
                list = null;
            }
            return list;
        }

        /// <summary>
        /// Searches events from absolute line fromLine onward for text, either as a
        /// case-insensitive regex or as a case-insensitive substring, checking each event's
        /// formatted message and then its layout-rendered text; it returns true on the first match.
        /// </summary>
        public bool Contains(long fromLine, string text, bool isRegEx)
        {
            rwLock.AcquireReaderLock(1000);
            try
            {
            // Zero means the first retained event, and a positive number is translated by offset.
            // A negative index, whether from a negative input or a line already dropped, throws
            // with the shortfall, e.g. offset 50 and fromLine 40 report 10.
            if (fromLine > 0)
            {
                fromLine -= offset;
            }

            if (fromLine < 0)
            {
                throw new IndexOutOfRangeException("The log line number is out of range, you have to increase your MaxTailLength by " + Math.Abs(fromLine));
            }

            // The pattern is built once per call; an invalid pattern makes the Regex constructor
            // throw ArgumentException.
            Regex regExp = isRegEx ? new Regex(text, RegexOptions.IgnoreCase) : null;
            for (; fromLine < _list.Count; fromLine++)
            {
                LogEventInfo log = _list[(int)fromLine];

                // Events from this one logger are never matched.
                if (log.LoggerName.Equals("Garmevan.StoragePlatform.Common.SPCommsManager"))
                    continue;

                if (regExp != null)
                {
                    if (regExp.IsMatch(log.FormattedMessage))
                    {
                        return true;
                    }
                    if (regExp.IsMatch(Layout.Render(log)))
                    {
                        return true;
                    }
                }
                else
                {
                    if (log.FormattedMessage.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return true;
                    }
                    if (Layout.Render(log).IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return true;
                    }
                }
            }
            return false;
            }
            finally
            {
                rwLock.ReleaseReaderLock();
            }
        }
    }
}
