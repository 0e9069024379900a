/*
 * Severity tag for log output; None is the zero value and the default.
 */
namespace HyperBoyFlasher.Log.Model
{
    public enum LogType
    {
        None,
        Success,
        Error,
        Warning,
    }
}
