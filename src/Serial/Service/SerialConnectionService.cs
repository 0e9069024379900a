/*
 * Wraps one SerialPort: it opens and closes the port, sends text or bytes, and forwards all
 * received text to the data callbacks. Pin-change and port-error events are forwarded as text too.
 * Connection failures go to the error callbacks, together with the available port names, and can
 * end the process. SendText remembers the last command so Retry can resend it, within a limit that
 * Clear or SendBytes resets. SendTextSync polls the port for a reply itself and shares a lock with
 * the data event handler.
 */
using HyperBoyCli.Serial.Callback;
using HyperBoyCli.Serial.Exception;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Runtime.CompilerServices;

namespace HyperBoyCli.Serial.Service {
    public class SerialConnectionService {
        /// <summary>
        /// Serves as the resend limit for Retry and as the attempt limit in SendTextSync.
        /// </summary>
        private const int MaxRetryCount = 2;
        private SerialPort _serialPort;
        private readonly IList<ISerialDataReceivedCallback> _dataReceivedCallbacks;
        private readonly IList<ISerialConnectionErrorCallback> _errorCallbacks;
        private int _retryCounter;
        public string LastCommand { get; private set; }

        public SerialConnectionService() {
            _dataReceivedCallbacks = new List<ISerialDataReceivedCallback>();
            _errorCallbacks = new List<ISerialConnectionErrorCallback>();
        }

        public void Clear() {
            _retryCounter = 0;
            LastCommand = null;
        }

        public void RegisterDataReceivedCallback(ISerialDataReceivedCallback serialDataReceivedCallback) {
            _dataReceivedCallbacks.Add(serialDataReceivedCallback);
        }

        public void RegisterSerialConnectionErrorCallback(ISerialConnectionErrorCallback serialConnectionErrorCallback) {
            _errorCallbacks.Add(serialConnectionErrorCallback);
        }

        public void Connect(string comPort, int baudRate, bool exitWhenDone) {
            // Does nothing while a port is open, so a baud-rate change needs Disconnect first.
            if (!IsConnected()) {
                try {
                    _serialPort = new SerialPort(comPort, baudRate, Parity.None, 8, StopBits.One);
                    _serialPort.DataReceived += Port_DataReceived;
                    _serialPort.PinChanged += Port_PinChanged;
                    _serialPort.ErrorReceived += Port_ErrorReceived;
                    _serialPort.Open();
                } catch (System.Exception exception) {
                    string errorText = GetExceptionMessage(exception);
                    ExitWithConnectionIssue(comPort, errorText, exitWhenDone);
                }
            }
        }

        private string GetExceptionMessage(System.Exception exception, string message = "") {
            string result = message;
            if (exception != null) {
                // Appends each inner exception in turn through recursion.
                result += "\n--- " + exception.GetType().ToString() + " --- \n Message: " + exception.Message + "\n Source: " + exception.Source + "\n Stacktrace: " + exception.StackTrace;
                result += GetExceptionMessage(exception.InnerException);
            }
            return result;
        }

        public void ExitWithConnectionIssue(string comPort, string error, bool exitWhenDone) {
            string errorText = "Could not connect to HyperBoy on port " + comPort + " " + error;
            string comPortNames = GetComPortNames();
            if (!string.IsNullOrWhiteSpace(comPortNames)) {
                errorText = errorText + "\nKnown ports are: " + comPortNames;
            }
            HandleErrorOccured(errorText);
            // Exits with code 1 only when exitWhenDone is set; otherwise the caller goes on with
            // no open port.
            ExitIfNeeded(exitWhenDone);
        }

        private static void ExitIfNeeded(bool exitWhenDone) {
            if (exitWhenDone) {
                Environment.Exit(1);
            }
        }

        public void Disconnect() {
            if (IsConnected()) {
                _serialPort.DataReceived -= Port_DataReceived;
                _serialPort.PinChanged -= Port_PinChanged;
                _serialPort.ErrorReceived -= Port_ErrorReceived;
                _serialPort.Close();
            }
        }

        private void Port_ErrorReceived(object sender, SerialErrorReceivedEventArgs e) {
            string errorText = "Error Received: " + e.EventType.ToString();
            // Port errors and pin changes reach the data callbacks as ordinary text, so they also
            // land in the flash service's reply buffer.
            HandleDataReceived(errorText);
        }

        private void Port_PinChanged(object sender, SerialPinChangedEventArgs e) {
            string errorText = "Pin Changed: " + e.EventType.ToString();
            HandleDataReceived(errorText);
        }

        /// <summary>
        /// Synchronized locks on this instance, so chunks are delivered one at a time and event
        /// handling waits while SendTextSync holds the lock.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void Port_DataReceived(object sender, SerialDataReceivedEventArgs e) {
            try {
                string data = _serialPort.ReadExisting();
                HandleDataReceived(data);
            } catch (System.Exception) {
                //doesn't need to be handled
            }
        }

        private void HandleDataReceived(string data) {
            foreach (ISerialDataReceivedCallback serialDataReceiver in _dataReceivedCallbacks) {
                serialDataReceiver.OnSerialDataReceived(data);
            }
        }

        private void HandleErrorOccured(string error) {
            foreach (ISerialConnectionErrorCallback serialConnectionErrorHandler in _errorCallbacks) {
                serialConnectionErrorHandler.OnSerialConnectionError(error);
            }
        }

        public bool IsConnected() {
            return (_serialPort != null && _serialPort.IsOpen);
        }

        internal void SendText(string command) {
            // Only a non-blank command sent while connected becomes LastCommand.
            if (IsConnected() && !string.IsNullOrWhiteSpace(command)) {
                LastCommand = command;
                _serialPort.Write(command);
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        internal string SendTextSync(string message, int timeout) {
            // The stopwatch starts once, so the timeout covers all attempts together. A second
            // attempt is made only if the first produced no text at all. Any exception returns
            // null.
            Stopwatch stopwatch = Stopwatch.StartNew();
            string response = "";
            int retryCounter = 0;

            try {
                while (response == "" && retryCounter < MaxRetryCount) {
                    Console.WriteLine("Sending:" + message);
                    // WriteLine adds a line terminator, which SendText does not.
                    _serialPort.WriteLine(message);
                    while (ContainNoResponse(response) && stopwatch.ElapsedMilliseconds < timeout) {
                        string responseThisRun = _serialPort.ReadExisting();
                        response += responseThisRun;
                    }
                    retryCounter++;
                }
                return response;
            } catch (System.Exception) {
                //ignore
                return null;
            } finally {
                stopwatch.Stop();
            }
        }

        private bool ContainNoResponse(string result) {
            // Stays true until both markers appear, in any order and anywhere in the text.
            return !result.Contains("<!") || !result.Contains("!>");
        }

        internal void Retry() {
            // Throws before writing once the counter reaches MaxRetryCount, and the counter grows
            // even when nothing is written.
            AssertCanRetry();
            if (IsConnected() && !string.IsNullOrWhiteSpace(LastCommand)) {
                _serialPort.Write(LastCommand);
            }
            _retryCounter++;
        }

        private void AssertCanRetry() {
            if (_retryCounter >= MaxRetryCount) {
                throw new TooManyRetriesException();
            }
        }

        internal void SendBytes(byte[] bytes) {
            if (IsConnected()) {
                _serialPort.Write(bytes, 0, bytes.Length);
                // Sending page bytes restores the full retry budget.
                _retryCounter = 0;
            }
        }

        public string GetComPortNames() {
            // Distinct drops duplicate port names, and an empty string results when there are
            // none.
            string[] portNamesArray = SerialPort.GetPortNames().Distinct().ToArray();
            return string.Join(", ", portNamesArray);
        }
    }
}
