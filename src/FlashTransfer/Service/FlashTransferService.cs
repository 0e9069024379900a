/*
 * Uploads a file page by page over a serial connection, as a state machine driven by the device's
 * text replies. SendFile resets the counters, loads the file and connects, and may switch both
 * sides to a faster baud rate before setting the first state. Each SetNewState clears the reply
 * buffer and at once sends the command for the new state through Proceed. OnSerialDataReceived
 * runs on the serial event thread, appends incoming text, and moves on when it sees a known reply
 * token. A one-shot timer resends the last command when no reply arrives, and too many resends end
 * the transfer with an error.
 */
using HyperBoyCli.FlashTransfer.Callback;
using HyperBoyCli.FlashTransfer.Model;
using HyperBoyCli.Log.Callback;
using HyperBoyCli.Serial.Callback;
using HyperBoyCli.Serial.Exception;
using HyperBoyCli.Serial.Service;
using HyperBoyFlasher.Log.Model;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Timers;

namespace HyperBoyCli.FlashTransfer.Service {
    public class FlashTransferService : ISerialDataReceivedCallback, ISerialConnectionErrorCallback {
        const int BaudRateSlow = 115200;
        const int BaudRateFast = 500000;
        private readonly SerialConnectionService _serialConnectionService;
        private bool _isVerbose;
        /// <summary>
        /// Collects serial text until a reply token is found. SetNewState and an idle reply empty
        /// it, so a token from an earlier step cannot match again.
        /// </summary>
        private string _receivedData;
        private FlashTransferFile _currentTransferFile;
        private System.Timers.Timer _checkResponseTimer;
        /// <summary>
        /// This flag gates StartResponseTimer; HandleIdleCommand restarts the timer without
        /// checking it.
        /// </summary>
        private bool _responseTimerEnabled;
        private Stopwatch _stopwatch;
        private int _brokenPages;
        private int _missingResponses;
        private int _lastProgress;
        private readonly List<ILogOutputCallback> _logOutputCallbacks;
        private readonly List<IFlashTransferCallback> _flashTransferCallbacks;
        /// <summary>
        /// When true, both success and failure call Environment.Exit, from whichever thread ends
        /// the transfer.
        /// </summary>
        private bool _exitWhenDone;
        private string _comPort;
        private bool _useFastMode;

        public FlashTransferService(SerialConnectionService serialConnectionService) {
            _logOutputCallbacks = new List<ILogOutputCallback>();
            _flashTransferCallbacks = new List<IFlashTransferCallback>();
            _serialConnectionService = serialConnectionService;
            // Clear calls into the serial service, so the field must be assigned before this call.
            Clear();
            SetupResponseTimer();
            _serialConnectionService.RegisterDataReceivedCallback(this);
            _serialConnectionService.RegisterSerialConnectionErrorCallback(this);
        }

        private void Clear() {
            _lastProgress = 0;
            _brokenPages = 0;
            _missingResponses = 0;
            _receivedData = "";
            _currentTransferFile = null;
            // Also resets the serial retry counter and last command, so resends from an earlier
            // transfer do not carry over.
            _serialConnectionService.Clear();
        }

        public void RegisterLogCallback(ILogOutputCallback logOutputCallback) {
            _logOutputCallbacks.Add(logOutputCallback);
        }

        public void RegisterFlashTransferCallback(IFlashTransferCallback flashTransferCallback) {
            _flashTransferCallbacks.Add(flashTransferCallback);
        }

        private void SetupResponseTimer() {
            // With AutoReset false the timer fires once per Start. Every StartResponseTimer call
            // replaces this initial interval.
            _checkResponseTimer = new System.Timers.Timer(10500);
            _checkResponseTimer.AutoReset = false;
            _checkResponseTimer.Elapsed += _checkResponseTimer_Elapsed;
        }

        private void EnableResponseTimer() {
            _responseTimerEnabled = true;
        }

        private void DisableResponseTimer() {
            StopResponseTimer();
            _responseTimerEnabled = false;
        }

        /// <summary>
        /// Starts the countdown only between EnableResponseTimer and DisableResponseTimer. When it
        /// elapses, the last command is resent.
        /// </summary>
        private void StartResponseTimer(double timeout) {
            if (_responseTimerEnabled) {
                _checkResponseTimer.Interval = timeout;
                _checkResponseTimer.Start();
            }
        }

        private void StopResponseTimer() {
            _checkResponseTimer.Stop();
        }

        /// <summary>
        /// Runs on a thread-pool thread, not on the serial event thread.
        /// </summary>
        private void _checkResponseTimer_Elapsed(object sender, ElapsedEventArgs e) {
            StopResponseTimer();
            _missingResponses++;
            RetryLastCommand();
        }

        private void RetryLastCommand() {
            try {
                LogLineVerbose("Retrying last command: " + _serialConnectionService.LastCommand);
                _serialConnectionService.Retry();
                // Restarts the countdown with the same interval the retried command had.
                StartResponseTimer(_checkResponseTimer.Interval);
            } catch (TooManyRetriesException) {
                HandleProgressCallback(FlashTransferProgress.ConnectionError);
                ExitWithError("No Response for command " + _serialConnectionService.LastCommand);
            }
        }

        private void ExitWithError(string text) {
            StopStopwatch();
            LogLine("Transfer failed: " + text);
            if (!_isVerbose) {
                LogLine("Run with -l for verbose output");
            }
            // Puts the device back to the slow rate before disconnecting. With -s,
            // SwitchConnectionSpeed does nothing.
            SwitchToSlowMode();
            _serialConnectionService.Disconnect();
            ExitIfNeeded(1);
        }

        private void StartStopwatch() {
            _stopwatch = Stopwatch.StartNew();
        }

        private void StopStopwatch() {
            _stopwatch.Stop();
        }

        public void SendFile(string filePath, string comPort, bool isVerbose, bool useFastMode, bool exitWhenDone) {
            _useFastMode = useFastMode;
            _comPort = comPort;
            _exitWhenDone = exitWhenDone;
            _isVerbose = isVerbose;
            Clear();
            // This is null when the file does not exist; StartTransfer then does nothing and
            // reports nothing.
            _currentTransferFile = GetTransferFile(filePath);
            StartTransfer();
        }

        private FlashTransferFile GetTransferFile(string filePath) {
            if (File.Exists(filePath)) {
                byte[] fileBytes = File.ReadAllBytes(filePath);
                return new FlashTransferFile(filePath, fileBytes);
            }
            return null;
        }

        private void StartTransfer() {
            if (_currentTransferFile != null) {
                // The timer is enabled before connecting, but the synchronous commands sent during
                // the speed switch never start it.
                EnableResponseTimer();
                StartStopwatch();
                Connect();
                StartTransferIfConnected();
            }
        }

        private void StartTransferIfConnected() {
            if (_serialConnectionService.IsConnected()) {
                // The state is already WaitingForClear from the file's constructor. Calling
                // SetNewState anyway runs Proceed, which sends the clear command.
                SetNewState(FlashTransferState.WaitingForClear);
            }
        }

        private void Connect() {
            HandleProgressCallback(FlashTransferProgress.Connecting);
            _serialConnectionService.Connect(_comPort, BaudRateSlow, _exitWhenDone);
            Thread.Sleep(1000);
            SwitchToFastMode();
        }

        private void SwitchToFastMode() {
            SwitchConnectionSpeed("<FAST>", BaudRateFast);
        }

        private void SwitchToSlowMode() {
            SwitchConnectionSpeed("<SLOW>", BaudRateSlow);
        }

        private void SwitchConnectionSpeed(string command, int baudRate) {
            if (_useFastMode) {
                // The switch command goes out at the current rate. The port is then closed and
                // reopened at the new rate, because Connect does nothing while a port is open.
                // Both replies are discarded.
                _ = SendSerialCommandSync(command, 2000);
                _serialConnectionService.Disconnect();
                _serialConnectionService.Connect(_comPort, baudRate, _exitWhenDone);
                _ = SendSerialCommandSync("<IHB>", 2000);
            }
        }

        private string SendSerialCommandSync(string command, int timeout) {
            LogLineVerbose("Sending: " + command);
            string response = _serialConnectionService.SendTextSync(command, timeout);
            LogLineVerbose("Response for " + command + ": " + response);
            return response;
        }

        private void Proceed() {
            // Stops any running countdown before sending the next command. Steps whose send starts
            // no timer, such as WaitingForPage, wait without a timeout.
            StopResponseTimer();
            if (_serialConnectionService.IsConnected()) {
                switch (_currentTransferFile.State) {
                    default:
                        break;
                    case FlashTransferState.WaitingForClear:
                        SendClear();
                        break;
                    case FlashTransferState.WaitingForSize:
                        SendSize();
                        break;
                    case FlashTransferState.WaitingForPageIndex:
                        SendPageIndex();
                        break;
                    case FlashTransferState.WaitingForPage:
                        SendPage();
                        break;
                    case FlashTransferState.WaitingCompletion:
                        SendDone();
                        break;
                    case FlashTransferState.FlashComplete:
                        FinalizeFlash();
                        break;
                }
            }
        }

        private void FinalizeFlash() {
            // The timer is disabled first so that a pending timeout cannot resend a command during
            // the slow-mode switch and disconnect.
            DisableResponseTimer();
            SwitchToSlowMode();
            StopStopwatch();
            PrintBenchmark();
            _serialConnectionService.Disconnect();
            _currentTransferFile = null;
            ExitIfNeeded(0);
        }

        private void ExitIfNeeded(int exitCode) {
            if (_exitWhenDone) {
                Environment.Exit(exitCode);
            }
        }

        private void PrintBenchmark() {
            LogLineVerbose("-------------------------------------------------");
            LogLineVerbose("Broken Pages: " + _brokenPages);
            LogLineVerbose("Missing Responses: " + _missingResponses);
            // Elapsed seconds are truncated toward zero.
            LogLine("\nFlashing done! (took " + (int)_stopwatch.Elapsed.TotalSeconds + " sec)");
        }

        private void SendDone() {
            SendSerialCommand("<FLD>", 500);
        }

        private void SendClear() {
            string fileName = _currentTransferFile.NameWithoutExtension;
            LogLine("Clearing " + fileName);
            if (_isVerbose) {
                // Verbose mode sends a different clear command. Both carry the file name without
                // its extension and allow 2000 ms for a reply, against 500 ms for the other
                // commands.
                SendSerialCommand("<FLV_" + fileName + ">", 2000);
            } else {
                SendSerialCommand("<FLC_" + fileName + ">", 2000);
            }
        }

        private void SendPageIndex() {
            // The page index is padded to five digits, so page 7 gives '<FLPD_00007>'.
            SendSerialCommand("<FLPD_" + _currentTransferFile.CurrentPage.ToString("D5") + ">", 500);
        }

        private void SendSize() {
            // Sends the size as a count of 1024-byte blocks in four digits, so 3072 bytes gives
            // '<FLS_0003>'.
            SendSerialCommand("<FLS_" + (_currentTransferFile.Size / 1024).ToString("D4") + ">", 500);
        }

        private void SendPage() {
            byte[] bytesToSend = _currentTransferFile.GetCurrentPageBytes();
            // SendBytes resets the serial retry counter, and no response timer is started for this
            // step.
            _serialConnectionService.SendBytes(bytesToSend);
        }

        private void SendSerialCommand(string command, int timeout) {
            LogLineVerbose("Sending: " + command);
            _serialConnectionService.SendText(command);
            StartResponseTimer(timeout);
        }

        /// <summary>
        /// The whole accumulated buffer is checked in a fixed order, and only the first matching
        /// token acts. A reply split across chunks therefore matches once it is complete. Each
        /// state change sends the next command from inside this call.
        /// </summary>
        public void OnSerialDataReceived(string data) {
            LogVerbose(data);
            LogFlashProgress(data);
            _receivedData += data;
            if (IsDataReceived("<!FLC!>")) {
                LogLine("Flash Cleared");
                SetNewState(FlashTransferState.WaitingForSize);
            } else if (IsDataReceived("<!FLS!>")) {
                LogLine("File size set to " + _currentTransferFile.Size);
                SetNewState(FlashTransferState.WaitingForPageIndex);
            } else if (IsDataReceived("<!FLPD!>")) {
                SetNewState(FlashTransferState.WaitingForPage);
            } else if (IsDataReceived("<!FLB!>")) {
                // The device accepted the page, so move on to the next page or to completion.
                SendNextPageIndex();
            } else if (IsDataReceived("<!FLX!>")) {
                // The device rejected the page, so count it and resend the index of the same page,
                // which leads to the page being sent again.
                _brokenPages++;
                SetNewState(FlashTransferState.WaitingForPageIndex);
            } else if (IsDataReceived("<!FLD!>")) {
                SetNewState(FlashTransferState.FlashComplete);
            } else if (IsDataReceived("<!IDLE!>")) {
                HandleIdleCommand();
            }
        }

        private void HandleIdleCommand() {
            // Restarts the countdown with the current interval without checking
            // _responseTimerEnabled.
            _receivedData = "";
            _checkResponseTimer.Stop();
            _checkResponseTimer.Start();
        }

        private void SendNextPageIndex() {
            _currentTransferFile.CurrentPage++;
            LogProgress();
            // CurrentPage passes MaxPage only after the last page is accepted. With MaxPage 2,
            // accepting page 2 makes it 3, and completion follows.
            if (_currentTransferFile.CurrentPage <= _currentTransferFile.MaxPage) {
                SetNewState(FlashTransferState.WaitingForPageIndex);
            } else {
                SetNewState(FlashTransferState.WaitingCompletion);
            }
        }

        private void LogProgress() {
            if (!_isVerbose) {
                // Maps progress onto 20 hash marks and prints only the new ones. With 3 pages,
                // CurrentPage 1 gives 1 * 20 / 3 = 6 marks, then 13, then 20.
                int currentProgress = _currentTransferFile.CurrentPage * 20 / (_currentTransferFile.MaxPage + 1);
                while (currentProgress > _lastProgress) {
                    Log("#");
                    _lastProgress++;
                }
            }
        }

        private void SetNewState(FlashTransferState newState) {
            LogLineVerbose("New state: " + newState);
            // Clearing the buffer before Proceed means the reply to the new command is matched
            // against a fresh buffer.
            _receivedData = "";
            _currentTransferFile.State = newState;
            UpdateProgress();
            HandlePercentageChanged();
            Proceed();
        }

        private void UpdateProgress() {
            switch (_currentTransferFile.State) {
                default:
                    break;
                case FlashTransferState.WaitingForClear:
                    HandleProgressCallback(FlashTransferProgress.Erasing);
                    break;
                case FlashTransferState.WaitingForPageIndex:
                case FlashTransferState.WaitingForPage:
                case FlashTransferState.WaitingCompletion:
                case FlashTransferState.WaitingForSize:
                    HandleProgressCallback(FlashTransferProgress.Flashing);
                    break;
                case FlashTransferState.FlashComplete:
                    HandleProgressCallback(FlashTransferProgress.Done);
                    break;
            }
        }

        private void HandleProgressCallback(FlashTransferProgress flashTransferProgress) {
            foreach (IFlashTransferCallback flashTransferCallback in _flashTransferCallbacks) {
                flashTransferCallback.FlashTransferProgressChanged(flashTransferProgress);
            }
        }

        private void HandlePercentageChanged() {
            if (_currentTransferFile.State == FlashTransferState.WaitingForPageIndex) {
                // Reports the last page index reached as a percent: MaxPage 2 with CurrentPage 1
                // gives 50, and a single-page file reports 0.
                int percentage = _currentTransferFile.MaxPage > 0 ? 100 * _currentTransferFile.CurrentPage / _currentTransferFile.MaxPage : 0;
                foreach (IFlashTransferCallback flashTransferCallback in _flashTransferCallbacks) {
                    flashTransferCallback.FlashTransferPercentageChanged(percentage);
                }
            }
        }

        private bool IsDataReceived(string data) {
            // This is a substring search, so text around the token does not stop a match.
            bool result = _receivedData.Contains(data);
            if (result) {
                LogLineVerbose("Received: " + data);
            }
            return result;
        }

        private void Log(string text) {
            _logOutputCallbacks.ForEach((x) => { x.LogText(text); });
        }

        private void LogLine(string text) {
            _logOutputCallbacks.ForEach((x) => { x.LogLine(text); });
        }

        private void LogVerbose(string text) {
            if (_isVerbose) {
                Log(text);
            }
        }

        private void LogLineVerbose(string text) {
            if (_isVerbose) {
                LogLine(text);
            }
        }

        private void LogFlashProgress(string data) {
            if (data.Contains("#")) {
                int indexOfStart = data.IndexOf("#", StringComparison.Ordinal);
                int indexOfEnd = data.LastIndexOf("#", StringComparison.Ordinal);
                // Echoes the span from the first '#' to the last one in this chunk, including
                // anything in between, so 'ab##c#d' logs '##c#'.
                string progress = data.Substring(indexOfStart, indexOfEnd - indexOfStart + 1);
                Log(progress);
            }
        }

        /// <summary>
        /// Only reports the error; it does not stop the timer or change the state.
        /// </summary>
        public void OnSerialConnectionError(string error) {
            HandleProgressCallback(FlashTransferProgress.ConnectionError);
            LogLine(error);
        }
    }
}
