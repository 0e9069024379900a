/*
 * Holds the short command-line flags the CLI accepts, each paired with a long spelling and a help
 * sentence. Both tables are keyed by the short flag, so every lookup starts from the short form:
 * GetAltCommand turns it into the long form, and GetDescription turns it into its help text.
 */
using System;
using System.Collections.Generic;

namespace HyperBoyCli.Cli.Constants
{
    class Options
    {
        public const String FlashTransfer = "-f";
        private const String FlashTransferLong = "--flash";
        public const String Port = "-p";
        private const String PortLong = "--port";
        public const String Verbose = "-l";
        private const String VerboseLong = "--log";
        public const String Slow = "-s";
        private const String SlowLong = "--slow";
        public const String Version = "-v";
        private const String VersionLong = "--version";
        public const String Help = "-h";
        private const String HelpLong = "--help";

        /// <summary>
        /// Only short flags are keys here, so a long form such as --port is not found.
        /// </summary>
        private static readonly Dictionary<String, String> CommandMap = new Dictionary<string, string>()
        {
            {FlashTransfer, FlashTransferLong},
            {Port, PortLong},
            {Verbose, VerboseLong},
            {Slow, SlowLong},
            {Version, VersionLong},
            {Help, HelpLong},
        };

        private static readonly Dictionary<String, String> DescriptionMap = new Dictionary<string, string>()
        {
            {FlashTransfer, "Flash a file."},
            {Port, "Sets the com-port."},
            {Verbose, "Activates full log mode. This will slow down the file transfer."},
            {Version, "Outputs current application version."},
            {Slow, "Activates slow connection speed."},
            {Help, "Print this help."},
        };

        /// <summary>
        /// Returns the paired long form, so -p gives --port; anything not in the table, including a
        /// long form, gives null.
        /// </summary>
        public static String GetAltCommand(String command)
        {
            if (CommandMap.ContainsKey(command))
            {
                return CommandMap[command];
            }

            return null;
        }

        /// <summary>
        /// An unknown flag gives an empty string rather than null, unlike GetAltCommand.
        /// </summary>
        public static String GetDescription(String command)
        {
            if (DescriptionMap.ContainsKey(command))
            {
                return DescriptionMap[command];
            }

            return "";
        }
    }
}
