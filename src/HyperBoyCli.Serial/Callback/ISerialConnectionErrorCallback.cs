/*
 * Receives a serial connection error as a string message.
 */
namespace HyperBoyCli.Serial.Callback
{
    public interface ISerialConnectionErrorCallback
    {
        void OnSerialConnectionError(string error);
    }
}
