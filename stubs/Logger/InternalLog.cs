// Stand-in for the maker's logging package (no registry serves it): only the members that the
// library calls, handing each entry on to the caller's ILog.
using System;

namespace Sellerix.Logger
{
    public enum LogLevel
    {
        Info,
        Warning,
        Error,
        Fatal
    }

    /// <summary>
    /// The caller's log, handed in through InternalLog.Init.
    /// </summary>
    public interface ILog
    {
        void Log(LogLevel level, string message, Exception? exception = null);
    }

    /// <summary>
    /// Writes to the ILog given to Init; before Init it writes nothing.
    /// </summary>
    public class InternalLog
    {
        private ILog? _log;

        public void Init(ILog log) => _log = log;

        public void ByLevel(LogLevel level, string message) => _log?.Log(level, message);

        public void ByLevel(LogLevel level, Exception exception) => _log?.Log(level, exception.Message, exception);
    }
}
