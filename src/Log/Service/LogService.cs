/*
 * Writes log text straight to the console and ignores the log type.
 */
using HyperBoyCli.Log.Callback;
using HyperBoyFlasher.Log.Model;
using System;

namespace HyperBoyCli.Log.Service {
    class LogService : ILogOutputCallback {

        public void LogText(string text, LogType logType = LogType.None) {
            Console.Write(text);
        }

        public void LogLine(string text, LogType logType = LogType.None) {
            Console.WriteLine(text);
        }
    }
}
