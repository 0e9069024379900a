/*
 * Hands the arguments to CliService, then blocks the main thread so the event-driven transfer can
 * finish and exit the process.
 */
using HyperBoyCli.Cli.Service;
using System.Linq;

namespace HyperBoyCli {
    class Program {

        static void Main(string[] args) {
            CliService cliService = new CliService();
            cliService.ProcessCommand(args.ToList());
            // Console.ReadKey cannot read from redirected input, so in that case the thread sleeps
            // forever instead.
            if (System.Console.IsInputRedirected) {
                System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
            } else {
                System.Console.ReadKey();
            }
        }
    }
}
