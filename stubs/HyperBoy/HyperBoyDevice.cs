// Stand-in for the HyperBoy device, which these machines do not have: it opens a pseudo-terminal,
// prints the path of its slave side (the port to hand to hbcli -p) and answers the serial flash
// protocol that FlashTransferService speaks, writing the flashed pages into an image file.
using Microsoft.Win32.SafeHandles;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace HyperBoyCli.Stubs.Device {
    class HyperBoyDevice {
        private const int PageSize = 1024;
        private const int OpenReadWrite = 0x2;
        private const int OpenNoControllingTerminal = 0x100;
        private readonly FileStream _terminal;
        private readonly string _imagePath;

        [DllImport("libc", SetLastError = true)]
        private static extern int posix_openpt(int flags);

        [DllImport("libc", SetLastError = true)]
        private static extern int grantpt(int fd);

        [DllImport("libc", SetLastError = true)]
        private static extern int unlockpt(int fd);

        [DllImport("libc")]
        private static extern IntPtr ptsname(int fd);

        static void Main(string[] args) {
            int master = posix_openpt(OpenReadWrite | OpenNoControllingTerminal);
            if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0) {
                throw new IOException("Could not open a pseudo-terminal: errno " + Marshal.GetLastWin32Error());
            }
            Console.WriteLine(Marshal.PtrToStringAnsi(ptsname(master)));
            FileStream terminal = new FileStream(new SafeFileHandle((IntPtr)master, true), FileAccess.ReadWrite, 0);
            new HyperBoyDevice(terminal, args[0]).Run();
        }

        private HyperBoyDevice(FileStream terminal, string imagePath) {
            _terminal = terminal;
            _imagePath = imagePath;
        }

        private void Run() {
            while (true) {
                Answer(ReadCommand());
            }
        }

        private string ReadCommand() {
            byte[] next = ReadBytes(1);
            while (next[0] != '<') {
                next = ReadBytes(1);
            }
            StringBuilder command = new StringBuilder("<");
            while (next[0] != '>') {
                next = ReadBytes(1);
                command.Append((char)next[0]);
            }
            return command.ToString();
        }

        private void Answer(string command) {
            string[] parts = command.Trim('<', '>').Split('_', 2);
            string name = parts[0];
            if (name == "FLC" || name == "FLV") {
                File.WriteAllBytes(_imagePath, new byte[0]);
                Console.WriteLine(parts[1]);
                name = "FLC";
            }
            Reply(name);
            if (name == "FLPD") {
                WritePage(int.Parse(parts[1]), ReadBytes(PageSize));
                Reply("FLB");
            }
        }

        private void WritePage(int pageIndex, byte[] page) {
            using (FileStream image = new FileStream(_imagePath, FileMode.OpenOrCreate)) {
                image.Position = (long)pageIndex * PageSize;
                image.Write(page, 0, page.Length);
            }
        }

        private void Reply(string name) {
            byte[] reply = Encoding.ASCII.GetBytes("<!" + name + "!>");
            _terminal.Write(reply, 0, reply.Length);
        }

        private byte[] ReadBytes(int count) {
            byte[] bytes = new byte[count];
            int read = 0;
            while (read < count) {
                try {
                    read += _terminal.Read(bytes, read, count - read);
                } catch (IOException) {
                    // no side holds the terminal open, as while hbcli switches its baud rate
                    Thread.Sleep(50);
                }
            }
            return bytes;
        }
    }
}
