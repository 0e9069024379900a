/*
 * Parses the command-line arguments and picks one of three actions: flash a file, print the
 * version, or print help. The flash check runs first, then the version flag, and anything else
 * falls back to help, including no arguments at all. Option lookups accept either the given
 * spelling or the alternate one returned by Options.GetAltCommand. The constructor wires a serial
 * connection into a FlashTransferService and gives it a console log, so the transfer service is
 * ready before any command runs. The help and version paths end the process with exit code 1.
 */
using HyperBoyCli.Cli.Constants;
using HyperBoyCli.FlashTransfer.Service;
using HyperBoyCli.Log.Service;
using HyperBoyCli.Serial.Service;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace HyperBoyCli.Cli.Service {
    class CliService {
        private readonly FlashTransferService _flashTransferService;

        /// <summary>
        /// FlashTransferService registers itself for the connection's data and error events in its
        /// own constructor, so the connection has to be created first.
        /// </summary>
        public CliService() {
            SerialConnectionService serialConnectionService = new SerialConnectionService();
            _flashTransferService = new FlashTransferService(serialConnectionService);
            LogService logService = new LogService();
            _flashTransferService.RegisterLogCallback(logService);
        }

        /// <summary>
        /// Because the flash check comes first, a complete flash command that also carries -v
        /// flashes and ignores -v. An -f with a missing file, a wrong extension or a bad size falls
        /// through to the version check or to help, and no error is shown.
        /// </summary>
        public void ProcessCommand(List<string> args) {
            if (IsFlashTransferArgs(args)) {
                ExecuteFlashTransfer(args);
            } else if (IsVersionArgs(args)) {
                ShowVersion();
            } else {
                PrintHelp();
            }
        }

        private void ShowVersion() {
            PrintCurrentVersion();
            // The process ends here, so control never returns to Main on this path.
            Environment.Exit(1);
        }

        private void PrintCurrentVersion() {
            Console.WriteLine("HyperBoyCli Version: " + GetType().Assembly.GetName().Version?.ToString());
        }

        private void ExecuteFlashTransfer(List<string> args) {
            string port = GetValue("-p", args);
            string hbFilePath = GetValue("-f", args);
            bool verbose = ContainsOption("-l", args);
            // Fast mode is the default; -s turns it off.
            bool useFastMode = !ContainsOption("-s", args);
            // The final true makes the service exit the process when the transfer ends, because
            // the transfer goes on in serial and timer events after this call returns.
            _flashTransferService.SendFile(hbFilePath, port, verbose, useFastMode, true);
        }

        private bool IsFlashTransferArgs(List<string> args) {
            // This is null when -f is missing or is the last argument, which is why
            // ContainsOptionWithValue is tested before EndsWith uses it.
            string hbFilePath = GetValue("-f", args);
            // The && chain short-circuits, so the file is opened only after the extension matches.
            // EndsWith is case-sensitive here, so a path ending in .VB is rejected.
            return !HasNoArgs(args) && ContainsOptionWithValue("-f", args) && hbFilePath.EndsWith(".vb") && File.Exists(hbFilePath) && IsCorrectSize(hbFilePath) && ContainsOptionWithValue("-p", args);
        }

        private bool IsCorrectSize(string filePath) {
            // Reads the whole file to test its length. For example, 3072 bytes passes (3072 % 1024
            // = 0) but 3000 bytes does not.
            return (File.ReadAllBytes(filePath).Length % 1024) == 0;
        }

        private static bool IsVersionArgs(List<string> args) {
            return !HasNoArgs(args) && ContainsOption("-v", args);
        }

        private static bool ContainsOption(string command, List<string> args) {
            return args.Contains(command) || args.Contains(Options.GetAltCommand(command));
        }

        private static bool ContainsOptionWithValue(string command, List<string> args) {
            string value = GetValue(command, args);
            // Values that start with '-' are rejected, so in '-f -p COM4' the '-p' is not taken as
            // the file path.
            return value != null && !value.StartsWith("-");
        }

        private static string GetValue(string command, List<string> args) {
            int index = GetIndexOfCommand(command, args);
            int indexOfValue = index + 1;
            // Returns the trimmed argument that follows the option, or null. For example, with
            // [-f, a.vb, -p] the -p lookup finds index 2, and 3 is not below the count of 3, so
            // the result is null.
            if (index >= 0 && indexOfValue < args.Count) {
                return args[indexOfValue].Trim();
            }
            return null;
        }

        private static int GetIndexOfCommand(string command, List<string> args) {
            // The primary spelling wins, and only its first occurrence counts. The alternate is
            // searched only when the primary is absent.
            int result = args.IndexOf(command);
            if (result < 0) {
                string altCommand = Options.GetAltCommand(command);
                result = args.IndexOf(altCommand);
            }
            return result;
        }

        private void PrintHelp() {
            PrintCurrentVersion();
            PrintDescription();
            PrintThisHelp();
            PrintVersionHelp();
            PrintFlashTransferHelp();
            Environment.Exit(1);
        }

        private static void PrintDescription() {
            Console.WriteLine();
            PrintLongLine();
            Console.WriteLine("HyperBoyCli is a support tool for the HyperBoy. It is intended to be used by homebrew developers. While the HyperBoy is developed by Jordan Fields this application is developed by pelreZo. You can support pelreZo on https://www.patreon.com/pelreZo. Special Thanks goes to all existing Patreon supporters, especially Morgan Lane, Casey Brooks and Jordan Fields.");
            Console.WriteLine();
        }

        private static void PrintThisHelp() {
            Console.WriteLine();
            PrintLongLine();
            Console.WriteLine("print this help");
            Console.WriteLine();
            Console.WriteLine("parameters");
            Console.WriteLine(GetOptionText("-h", false, false));
            Console.WriteLine();
            Console.WriteLine("syntax: " + GetApplicationName() + " -h");
            Console.WriteLine("example: " + GetApplicationName() + " -h");
        }

        private static void PrintVersionHelp() {
            Console.WriteLine();
            PrintLongLine();
            Console.WriteLine("print version:");
            Console.WriteLine("  prints the current application version");
            Console.WriteLine();
            Console.WriteLine("parameters");
            Console.WriteLine(GetOptionText("-v", false, false));
            Console.WriteLine();
            Console.WriteLine("syntax: " + GetApplicationName() + " -v");
            Console.WriteLine("example: " + GetApplicationName() + " -v");
        }

        private static void PrintFlashTransferHelp() {
            Console.WriteLine();
            PrintLongLine();
            Console.WriteLine("flash a file:");
            Console.WriteLine("  sends a file directly to the HyperBoy flash");
            Console.WriteLine();
            Console.WriteLine("parameters");
            Console.WriteLine(GetOptionText("-f", false, true));
            Console.WriteLine(GetOptionText("-p", false, true));
            Console.WriteLine(GetOptionText("-l", true, false));
            Console.WriteLine(GetOptionText("-s", true, false));
            Console.WriteLine();
            Console.WriteLine("syntax: " + GetApplicationName() + " -f <filepath> -p <port> [-l] [-s] ");
            Console.WriteLine("example: " + GetApplicationName() + " -f build/output.vb -p COM4 -l -s ");
            Console.WriteLine("example: " + GetApplicationName() + " -f build/output.vb -p COM4 ");
        }

        private static string GetApplicationName() {
            return "hbcli";
        }

        private static void PrintLongLine() {
            Console.WriteLine("------------------------------------------------------------------------------");
        }

        private static string GetOptionText(string option, bool isOptional, bool isValueExpected) {
            // Builds one help line. '-f' with an alternate gives two spaces, '-f|', the alternate
            // and a tab, then the description and ' Expects a value.'. Without an alternate no tab
            // is added, so the description follows the option directly.
            string result = "  " + option;
            string optionDescription = Options.GetDescription(option);
            string altOptionCommand = Options.GetAltCommand(option);
            if (!string.IsNullOrWhiteSpace(altOptionCommand)) {
                result += "|" + altOptionCommand + "\t";
            }
            result += optionDescription;
            if (isOptional) {
                result += " Parameter is optional.";
            }
            if (isValueExpected) {
                result += " Expects a value.";
            }
            return result;
        }

        private static bool HasNoArgs(List<string> args) {
            // A null list and an empty list both count as no arguments.
            return args == null || args.Count == 0;
        }
    }
}
