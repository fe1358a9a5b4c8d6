/*
 * Runs the configured Python script with the configured interpreter, in the script's folder and
 * with no window. It collects standard output and standard error through asynchronous line
 * handlers and waits, within a configured timeout, for the process to exit and for both streams to
 * close. The outcome is logged together with both captured streams. The only exception thrown is
 * for a missing interpreter path: a non-zero exit code or a timeout is logged, and a timed-out
 * process tree is killed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using log4net;

namespace App.Services
{
    internal class PythonService
    {
        static readonly ILog _log = LogManager.GetLogger("PythonService");

        public static void ExecutePythonScript()
        {
            if (string.IsNullOrEmpty(Program.Config.PythonExe))
            {
                throw new ApplicationException("Python.exe path not set");
            }

            using (Process process = new Process())
            {
                process.StartInfo.FileName = Program.Config.PythonExe;
                // ArgumentList passes the script path as one argument, so a path containing spaces
                // needs no manual quoting.
                process.StartInfo.ArgumentList.Add(Program.Config.PythonFile);
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardError = true;
                process.StartInfo.RedirectStandardOutput = true;
                // Relative paths used inside the script resolve against the script's own folder.
                process.StartInfo.WorkingDirectory = Path.GetDirectoryName(Program.Config.PythonFile);

                //* Set your output and error (asynchronous) handlers
                StringBuilder error = new StringBuilder();
                StringBuilder output = new StringBuilder();
                // Each handle is set when its stream reports null data, which marks the end of
                // that stream. Waiting on the handles makes sure the last lines are appended
                // before the builders are logged.
                using (AutoResetEvent outputWaitHandle = new AutoResetEvent(false))
                {
                    using (AutoResetEvent errorWaitHandle = new AutoResetEvent(false))
                    {
                        // The handlers run on thread-pool threads; each one appends only to its
                        // own builder.
                        process.OutputDataReceived += (sender, e) =>
                        {
                            if (e.Data == null)
                            {
                                outputWaitHandle.Set();
                            }
                            else
                            {
                                output.AppendLine(e.Data);
                            }
                        };
                        process.ErrorDataReceived += (sender, e) =>
                        {
                            if (e.Data == null)
                            {
                                errorWaitHandle.Set();
                            }
                            else
                            {
                                error.AppendLine(e.Data);
                            }
                        };

                        // The asynchronous reads can only begin after Start. Reading both pipes
                        // this way keeps a full pipe from blocking the child while this thread
                        // waits.
                        process.Start();
                        process.BeginOutputReadLine();
                        process.BeginErrorReadLine();

                        // Each of the three waits is bounded by PythonExecTimeout, so the total
                        // wait can reach about three times that value. Because && short-circuits,
                        // a process that does not exit in time skips the stream waits and goes
                        // straight to the timeout branch.
                        if (process.WaitForExit(Program.Config.PythonExecTimeout) &&
                            outputWaitHandle.WaitOne(Program.Config.PythonExecTimeout) &&
                            errorWaitHandle.WaitOne(Program.Config.PythonExecTimeout))
                        {
                            // A non-zero exit code is only logged as an error; the caller is not
                            // told the script failed.
                            if (process.ExitCode == 0)
                            {
                                _log.Debug($"Process [{process.StartInfo.FileName} {Program.Config.PythonFile}] executed successfully with exit code: {process.ExitCode}\nSTDOUT: [{output}]\nSTDERROR: [{error}]");
                            }
                            else
                            {
                                _log.Error($"Process [{process.StartInfo.FileName} {Program.Config.PythonFile}] execution failed with exit code: {process.ExitCode}\nSTDOUT: [{output}]\nSTDERROR: [{error}]");
                            }
                        }
                        else
                        {
                            _log.Error($"Process [{process.StartInfo.FileName} {Program.Config.PythonFile}] execution timed out [{Program.Config.PythonExecTimeout}]\nSTDOUT: [{output}]\nSTDERROR: [{error}]");
                            // Kill(true) ends the whole process tree, including any processes the
                            // script started.
                            process.Kill(true);
                            process.WaitForExit();  // its output handlers are done before the wait handles are disposed
                        }
                    }
                }
            }
        }
    }
}
