using System.Diagnostics;

namespace HardwareMonitorService
{
    /// <summary>
    /// Writes entries to one Windows event log under one source and event id, creating the source
    /// in that log the first time it is missing.
    /// </summary>
    class WindowsEventLogger
    {
        private readonly string _source;
        private readonly string _logName;
        private readonly int _eventId;

        public WindowsEventLogger(string source, string logName, int eventId)
        {
            _source = source;
            _logName = logName;
            _eventId = eventId;
        }

        public void WriteToWindowsEvent(string message, EventLogEntryType type)
        {
            if (!EventLog.SourceExists(_source))
            {
                EventLog.CreateEventSource(_source, _logName);
            }
            EventLog.WriteEntry(_source, message, type, _eventId);
        }
    }
}
