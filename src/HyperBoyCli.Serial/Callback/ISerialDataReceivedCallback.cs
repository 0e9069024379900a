/*
 * Receives incoming serial data, delivered as a string.
 */
namespace HyperBoyCli.Serial.Callback
{
    public interface ISerialDataReceivedCallback
    {
        void OnSerialDataReceived(string data);
    }
}
