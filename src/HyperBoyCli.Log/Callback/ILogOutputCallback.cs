/*
 * Takes log output as plain text or as a whole line, tagged with a LogType that defaults to None.
 */
using HyperBoyFlasher.Log.Model;

namespace HyperBoyCli.Log.Callback
{
    public interface ILogOutputCallback
    {
        void LogText(string text, LogType logType = LogType.None);
        void LogLine(string text, LogType logType = LogType.None);
    }
}
