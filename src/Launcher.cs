/*
 * Entry point that either runs one build from the command line or opens the Windows Forms window.
 * Batch reads three positional values and then option/value pairs into a BuildRequest, and runs
 * BuildPipeline with console output. It returns 0 on success, or 1 after printing the message of
 * any exception to stderr.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace ImageRecompiler
{
    internal static class Launcher
    {
        [STAThread]
        private static int Main(string[] args)
        {
            // Batch mode is chosen only when "--batch" is the very first argument.
            if (args.Length > 0 && args[0] == "--batch") return Batch(args);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
            return 0;
        }

        private static int Batch(string[] args)
        {
            try
            {
                // Needs "--batch" plus three positional values, then an even number of extra
                // arguments, so args[i + 1] below always exists: 6 arguments pass, 5 throw.
                if (args.Length < 4 || (args.Length - 4) % 2 != 0)
                    throw new ArgumentException("--batch INPUT OUTPUT NAME [--step import|codegen|build] [--profile FILE]");
                // Defaults are filled first, so any option left out keeps its default value.
                BuildRequest request = BuildPipeline.Defaults(null);
                request.Input = args[1];
                request.Output = args[2];
                request.Name = args[3];
                // If an option is repeated, the later value wins.
                for (int i = 4; i < args.Length; i += 2)
                {
                    string value = args[i + 1];
                    switch (args[i])
                    {
                        case "--step": request.Step = value; break;
                        case "--profile": request.Profile = value; break;
                        case "--sdk": request.Sdk = value; break;
                        case "--llvm": request.Tools = value; break;
                        case "--windows-sdk": request.WindowsSdk = value; break;
                        case "--extractor": request.Extractor = value; break;
                        default: throw new ArgumentException("未知参数 " + args[i]);
                    }
                }
                BuildPipeline.Run(request, Console.WriteLine, Console.WriteLine, CancellationToken.None, null);
                return 0;
            }
            catch (Exception ex) { Console.Error.WriteLine(ex.Message); return 1; }
        }
    }
}
