using System;
using System.Diagnostics;
using System.Linq;

namespace LanraTix.Hyperion.Instrument.Host
{
    public static class CommandShell
    {
        /// <summary>
        /// Arguments are joined with single spaces and not quoted, so an argument containing a
        /// space reaches the process as several arguments.
        /// </summary>
        public static string ExecuteCommand(string command, params string[] arguments)
        {
            var p = new Process();
            // Redirect the output stream of the child process.
            p.StartInfo.FileName = command;
            p.StartInfo.Arguments = String.Join(" ", arguments);
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardOutput = true;
            p.StartInfo.RedirectStandardError = true;
            p.Start();

            // Read the output stream first and then wait.
            var outputReader = p.StandardOutput.ReadToEndAsync();
            var error = p.StandardError.ReadToEnd();
            p.WaitForExit();
            // Result is read only after WaitForExit, and the output task has finished once the
            // process exits and its pipe closes.
            var output = outputReader.Result;
            var exitCode = p.ExitCode;
            p.Dispose();
            // A nonzero exit code is turned into an exception carrying the command line and its
            // standard error text; the standard output is discarded in that case.
            if(exitCode == 0)
            {
                return output;
            }
            var s = string.Format("External process '{0}' returned the following std error: {1}", command + " " + String.Join(" ", arguments), error);  
            Console.WriteLine(s);
            throw new Exception(s);
        }

        /// <summary>
        /// Ends the process of the first ps line that contains the text, so one call ends at most
        /// one process. The first whitespace-separated column of that line is taken as the PID
        /// passed to kill.
        /// </summary>
        public static void KillFirstProcess(string text)
        {
            var psOutput = ExecuteCommand("/bin/ps");
            var line = psOutput.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault(s => s.Contains(text));
            if (line != null)
            {
                var pid = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
                if (pid != null)
                {
                    ExecuteCommand("/bin/kill", pid);
                }
            }
        }

        /// <summary>
        /// Each line of inputs is written to the child's standard input, which is then closed, so
        /// a process that reads until end of input ends.
        /// </summary>
        public static string ExecuteCommandWithInput(string command, string inputs, params string[] arguments)
        {
            var p = new Process();
            // Redirect the output stream of the child process.
            p.StartInfo.FileName = command;
            p.StartInfo.Arguments = String.Join(" ", arguments);
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardOutput = true;
            p.StartInfo.RedirectStandardError = true;
            p.StartInfo.RedirectStandardInput = true;
            
            p.Start();
            if (!String.IsNullOrEmpty(inputs))
            {
                foreach (string inputLine in inputs.Split('\n'))
                {
                    p.StandardInput.WriteLine(inputLine);
                }
            }
            p.StandardInput.Close();

            // Read the output stream first and then wait.
            var outputReader = p.StandardOutput.ReadToEndAsync();
            var error = p.StandardError.ReadToEnd();
            p.WaitForExit();
            var output = outputReader.Result;
            var exitCode = p.ExitCode;
            p.Dispose();
            if(exitCode == 0)
            {
                return output;
            }
            var s = string.Format("External process '{0}' returned the following std error: {1}", command + " " + String.Join(" ", arguments), error);  
            Console.WriteLine(s);
            throw new Exception(s);
        }
    }
}
