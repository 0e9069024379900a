using HyperBoyCli.FlashTransfer.Callback;
using HyperBoyCli.FlashTransfer.Model;
using HyperBoyCli.FlashTransfer.Service;
using HyperBoyCli.Log.Callback;
using HyperBoyCli.Serial.Service;
using HyperBoyFlasher.Log.Model;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace HyperBoyCli.FlashTransfer.Tests {
    public class FlashTransferServiceTests : ILogOutputCallback, IFlashTransferCallback {
        private readonly StringBuilder _log = new StringBuilder();
        private readonly List<FlashTransferProgress> _progress = new List<FlashTransferProgress>();
        private readonly List<int> _percentages = new List<int>();
        /// <summary>
        /// TrySetResult is used so that a second "Flashing done!" line does not throw.
        /// </summary>
        private readonly TaskCompletionSource _done = new TaskCompletionSource();

        [Theory]
        [InlineData(false, true)]
        [InlineData(true, false)]
        public async Task FlashesTheFileIntoTheHyperBoy(bool isVerbose, bool useFastMode) {
            string folder = Directory.CreateTempSubdirectory().FullName;
            string filePath = Path.Combine(folder, "game.vb");
            string imagePath = Path.Combine(folder, "flash.bin");
            // Three 1024-byte pages of random data; the fixed seed 3 makes the same bytes on every
            // run.
            byte[] game = new byte[3 * 1024];
            new Random(3).NextBytes(game);
            File.WriteAllBytes(filePath, game);
            using Process hyperBoy = StartDotnet("HyperBoy.dll", imagePath);
            try {
                string port = hyperBoy.StandardOutput.ReadLine();
                FlashTransferService flashTransferService = new FlashTransferService(new SerialConnectionService());
                flashTransferService.RegisterLogCallback(this);
                flashTransferService.RegisterFlashTransferCallback(this);

                flashTransferService.SendFile(filePath, port, isVerbose, useFastMode, false);

                // Waits up to 60 seconds for the done line instead of relying on SendFile having
                // finished by the time it returns; on timeout the log collected so far becomes the
                // failure message.
                Assert.True(await Task.WhenAny(_done.Task, Task.Delay(60000)) == _done.Task, _log.ToString());
            } finally {
                hyperBoy.Kill();
            }
            Assert.Equal(game, File.ReadAllBytes(imagePath));
            // Consecutive repeats are dropped before comparing, e.g. Connecting, Connecting,
            // Erasing, Flashing, Flashing, Done becomes the four expected states.
            Assert.Equal(new[] { FlashTransferProgress.Connecting, FlashTransferProgress.Erasing, FlashTransferProgress.Flashing, FlashTransferProgress.Done },
                _progress.Where((progress, index) => index == 0 || progress != _progress[index - 1]));
            Assert.Equal(100, _percentages.Last());
            string log = _log.ToString();
            if (isVerbose) {
                Assert.Contains("Sending: <FLV_game>", log);
                // useFastMode is false in the verbose case, so no FAST command may appear.
                Assert.DoesNotContain("<FAST>", log);
            } else {
                Assert.Contains("Clearing game", log);
                // For this three-page file the quiet log must contain exactly 20 '#' characters.
                Assert.Equal(20, log.Count(character => character == '#'));
            }
        }

        /// <summary>
        /// Unlike the CliServiceTests cases, which all exit with 1, a completed flash must end
        /// hbcli with exit code 0.
        /// </summary>
        [Fact]
        public void HbcliExitsWithZeroWhenTheFlashIsDone() {
            string folder = Directory.CreateTempSubdirectory().FullName;
            string filePath = Path.Combine(folder, "game.vb");
            File.WriteAllBytes(filePath, new byte[2 * 1024]);
            using Process hyperBoy = StartDotnet("HyperBoy.dll", Path.Combine(folder, "flash.bin"));
            try {
                using Process hbcli = StartDotnet("hbcli.dll", "-f", filePath, "-p", hyperBoy.StandardOutput.ReadLine());
                string output = hbcli.StandardOutput.ReadToEnd();
                Assert.True(hbcli.WaitForExit(60000));

                Assert.Contains("Flashing done!", output);
                Assert.Equal(0, hbcli.ExitCode);
            } finally {
                hyperBoy.Kill();
            }
        }

        /// <summary>
        /// Runs a dll from the test output folder through dotnet. Each argument is added
        /// separately, so temporary paths need no quoting.
        /// </summary>
        private static Process StartDotnet(string dll, params string[] args) {
            ProcessStartInfo startInfo = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
            startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, dll));
            foreach (string arg in args) {
                startInfo.ArgumentList.Add(arg);
            }
            return Process.Start(startInfo);
        }

        void ILogOutputCallback.LogText(string text, LogType logType) {
            // The lock guards _log, since the callbacks may arrive on another thread while the
            // test reads it.
            lock (_log) {
                _log.Append(text);
            }
        }

        void ILogOutputCallback.LogLine(string text, LogType logType) {
            lock (_log) {
                _log.AppendLine(text);
            }
            // Only LogLine completes _done; text logged through LogText never does.
            if (text.Contains("Flashing done!")) {
                _done.TrySetResult();
            }
        }

        void IFlashTransferCallback.FlashTransferProgressChanged(FlashTransferProgress progress) {
            _progress.Add(progress);
        }

        void IFlashTransferCallback.FlashTransferPercentageChanged(int percentage) {
            _percentages.Add(percentage);
        }
    }
}
