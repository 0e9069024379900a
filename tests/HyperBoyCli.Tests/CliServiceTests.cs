/*
 * Runs the built hbcli.dll through dotnet in a fresh temporary folder and checks what it prints
 * for each argument line. The folder holds a 2048-byte game.vb, a 1024-byte game.txt and a
 * 1000-byte odd.vb. Every case, including -v and -h, expects exit code 1.
 */
using HyperBoyCli.FlashTransfer.Service;
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace HyperBoyCli.Cli.Tests {
    public class CliServiceTests {
        [Theory]
        [InlineData("-v", "HyperBoyCli Version: {version}")]
        [InlineData("-h", "syntax: hbcli -f <filepath> -p <port> [-l] [-s]")]
        [InlineData("-f game.txt -p port", "syntax: hbcli -f <filepath> -p <port> [-l] [-s]")]
        [InlineData("-f odd.vb -p port", "syntax: hbcli -f <filepath> -p <port> [-l] [-s]")]
        [InlineData("-f game.vb", "syntax: hbcli -f <filepath> -p <port> [-l] [-s]")]
        [InlineData("--flash game.vb --port no-such-port", "Could not connect to HyperBoy on port no-such-port")]
        public void PrintsWhatTheArgumentsAskFor(string args, string expected) {
            // The InlineData arguments name these files by bare name, so they resolve only because
            // the process's working directory is set to this folder below.
            string folder = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllBytes(Path.Combine(folder, "game.vb"), new byte[2048]);
            File.WriteAllBytes(Path.Combine(folder, "game.txt"), new byte[1024]);
            File.WriteAllBytes(Path.Combine(folder, "odd.vb"), new byte[1000]);
            ProcessStartInfo startInfo = new ProcessStartInfo("dotnet") {
                WorkingDirectory = folder,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "hbcli.dll"));
            // Splitting on single spaces gives one ArgumentList entry per word, so "--flash
            // game.vb --port no-such-port" becomes four arguments.
            foreach (string arg in args.Split(' ')) {
                startInfo.ArgumentList.Add(arg);
            }

            using Process hbcli = Process.Start(startInfo);
            // Reading all output before WaitForExit lets the child finish writing and close its
            // stream first.
            string output = hbcli.StandardOutput.ReadToEnd();
            Assert.True(hbcli.WaitForExit(60000));

            // The expected version string is taken from the assembly that holds
            // FlashTransferService, so the test assumes hbcli reports that assembly's version.
            expected = expected.Replace("{version}", typeof(FlashTransferService).Assembly.GetName().Version.ToString());
            Assert.Contains(expected, output);
            // The syntax line must appear exactly when it is expected, so the version and
            // connection-failure cases fail if hbcli also prints usage.
            Assert.Equal(expected.StartsWith("syntax:"), output.Contains("syntax:"));
            Assert.Equal(1, hbcli.ExitCode);
        }
    }
}
