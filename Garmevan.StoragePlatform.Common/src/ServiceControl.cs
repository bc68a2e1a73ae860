/*
 * Manages Windows services by running sc.exe. Each public method builds one argument string, for
 * create, query, delete, failure actions, delayed auto-start or a binary path change, and hands it
 * to Execute. Execute starts sc.exe without the shell, collects its standard output, waits up to
 * 20 seconds and reports exit code 0 as success together with the collected text. Some methods
 * return only the flag, only the text, both, or nothing.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text;

namespace Garmevan.StoragePlatform.Common
{
    public class ServiceControl
    {
        private static readonly string ScExe = "sc.exe";

        public static bool CreateService(string serviceName, string path)
        {
            // sc.exe expects a space after "binPath=", and the value is quoted so paths containing
            // spaces stay one argument.
            var arguments = $"create \"{Escape(serviceName)}\" binPath= \"{Escape(path)}\"";
            return Execute(arguments).Item1;
        }

        public static string QueryService(string serviceName)
        {
            var arguments = $"query \"{Escape(serviceName)}\"";
            return Execute(arguments).Item2;
        }

        public static void DeleteService(string serviceName)
        {
            var arguments = $"delete \"{Escape(serviceName)}\"";
            Execute(arguments);
        }

        public static Tuple<bool, string> SetServiceToRestartOnFailure(string serviceName)
        {
            // Restart after 60000 ms on the first and second failures, with the failure count
            // reset after 1 second without failures (sc.exe takes reset= in seconds).
            var arguments = $"failure \"{Escape(serviceName)}\" reset= 1 actions= restart/60000/restart/60000/";
            return Execute(arguments);
        }

        public static Tuple<bool, string> SetServiceToDelayedStart(string serviceName)
        {
            var arguments = $"config \"{Escape(serviceName)}\" start= delayed-auto";
            return Execute(arguments);
        }

        public static Tuple<bool, string> UpdateServicePath(string serviceName, string newPath)
        {
            // Quotes are escaped inline the same way as Escape, but without its null check, so
            // newPath must not be null.
            var arguments = $"config \"{Escape(serviceName)}\" binPath= \"{newPath.Replace("\"", "\\\"")}\"";
            return Execute(arguments);
        }

        private static string Escape(string value)
        {
            // For example, My"Svc becomes My\"Svc; null stays null, which interpolates as an empty
            // quoted value.
            return value?.Replace("\"", "\\\"");
        }

        private static Tuple<bool, string> Execute(string arguments)
        {
            var startInfo = new ProcessStartInfo(ScExe, arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };

            var service = new Process { StartInfo = startInfo };

            var output = new StringBuilder();

            service.OutputDataReceived += (sender, args) =>
            {
                // Lines are appended with no separator, so multi-line sc.exe output comes back as
                // one run-on string.
                output.Append(args.Data);
            };

            service.Start();
            service.BeginOutputReadLine();
            // If sc.exe is still running after 20000 ms, reading ExitCode below throws
            // InvalidOperationException.
            service.WaitForExit(20000);

            var exitCode = service.ExitCode;

            return new Tuple<bool, string>(exitCode == 0, output.ToString());
        }
    }
}
