/*
 * Publishes the Historian libraries' log messages as EventSource events through the single Log
 * instance. Each of the eleven methods writes its own event id, level and keyword with the same
 * two string payloads, so listeners can select by severity level and by keyword bit. Five events
 * are Verbose (Trace, CtorDtor, EntryExit, Sql, ThreadStartStop) and reach only listeners enabled
 * at Verbose; the rest are Error, Warning or Informational.
 */
using System.Diagnostics.Tracing;

namespace ElleLix.Historian.Diagnostics
{
    /// <summary>
    /// The shared event source of the Historian libraries. Each method writes its own event, with
    /// the level and the keyword of its category, carrying the message and the writer's identity.
    /// </summary>
    [EventSource(Name = "ElleLix-Historian")]
    public sealed class ElleLixEtwSource : EventSource
    {
        /// <summary>
        /// Callers write through this instance, for example ElleLixEtwSource.Log.Error(message,
        /// identityName).
        /// </summary>
        public static readonly ElleLixEtwSource Log = new ElleLixEtwSource();

        /// <summary>
        /// One keyword a category, so listeners can enable only some of them.
        /// </summary>
        public static class Keywords
        {
            /// <summary>
            /// Each keyword is a distinct bit so they can be combined: a listener enabling 0x1 |
            /// 0x2 = 0x3 gets Error and Warning events and none of the others.
            /// </summary>
            public const EventKeywords Error = (EventKeywords)0x1;
            public const EventKeywords Warning = (EventKeywords)0x2;
            public const EventKeywords Info = (EventKeywords)0x4;
            public const EventKeywords Trace = (EventKeywords)0x8;
            public const EventKeywords Custom = (EventKeywords)0x10;
            public const EventKeywords Connection = (EventKeywords)0x20;
            public const EventKeywords CtorDtor = (EventKeywords)0x40;
            public const EventKeywords EntryExit = (EventKeywords)0x80;
            public const EventKeywords Sql = (EventKeywords)0x100;
            public const EventKeywords StartStop = (EventKeywords)0x200;
            public const EventKeywords ThreadStartStop = (EventKeywords)0x400;
        }

        /// <summary>
        /// Private, so Log stays the one instance of this source.
        /// </summary>
        private ElleLixEtwSource()
        {
        }

        /// <summary>
        /// The id in the Event attribute has to equal the id passed to WriteEvent, and the
        /// arguments must follow the parameter order, for the event's manifest to match the data
        /// written; the same holds for every method below.
        /// </summary>
        [Event(1, Level = EventLevel.Error, Keywords = Keywords.Error)]
        public void Error(string message, string identityName)
        {
            WriteEvent(1, message, identityName);
        }

        [Event(2, Level = EventLevel.Warning, Keywords = Keywords.Warning)]
        public void Warning(string message, string identityName)
        {
            WriteEvent(2, message, identityName);
        }

        [Event(3, Level = EventLevel.Informational, Keywords = Keywords.Info)]
        public void Info(string message, string identityName)
        {
            WriteEvent(3, message, identityName);
        }

        [Event(4, Level = EventLevel.Verbose, Keywords = Keywords.Trace)]
        public void Trace(string message, string identityName)
        {
            WriteEvent(4, message, identityName);
        }

        [Event(5, Level = EventLevel.Informational, Keywords = Keywords.Custom)]
        public void Custom(string message, string identityName)
        {
            WriteEvent(5, message, identityName);
        }

        [Event(6, Level = EventLevel.Informational, Keywords = Keywords.Connection)]
        public void Connection(string message, string identityName)
        {
            WriteEvent(6, message, identityName);
        }

        [Event(7, Level = EventLevel.Verbose, Keywords = Keywords.CtorDtor)]
        public void CtorDtor(string message, string identityName)
        {
            WriteEvent(7, message, identityName);
        }

        [Event(8, Level = EventLevel.Verbose, Keywords = Keywords.EntryExit)]
        public void EntryExit(string message, string identityName)
        {
            WriteEvent(8, message, identityName);
        }

        [Event(9, Level = EventLevel.Verbose, Keywords = Keywords.Sql)]
        public void Sql(string message, string identityName)
        {
            WriteEvent(9, message, identityName);
        }

        // The explicit opcode keeps a name ending in "Stop" from being taken for an activity's stop event,
        // which would make the whole source invalid.
        [Event(10, Level = EventLevel.Informational, Keywords = Keywords.StartStop, Opcode = EventOpcode.Info)]
        public void StartStop(string message, string identityName)
        {
            WriteEvent(10, message, identityName);
        }

        /// <summary>
        /// This name also ends in "Stop", so it takes the same explicit opcode as StartStop.
        /// </summary>
        [Event(11, Level = EventLevel.Verbose, Keywords = Keywords.ThreadStartStop, Opcode = EventOpcode.Info)]
        public void ThreadStartStop(string message, string identityName)
        {
            WriteEvent(11, message, identityName);
        }
    }
}
