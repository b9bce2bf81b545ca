using System;
using System.Diagnostics;
using System.Threading;

namespace NavigateProInstallerExe.Utils
{
    /// <summary>
    /// One line of text written by the running program to its standard output or error stream.
    /// </summary>
    public class DataEventArgs : EventArgs
    {
        public string Data { get; private set; }

        public DataEventArgs(string data)
        {
            Data = data;
        }
    }

    /// <summary>
    /// Runs one program without blocking the caller. Each output or error line is raised as it
    /// arrives, and Exited is raised exactly once, after the program has ended and after its last
    /// line was delivered.
    /// </summary>
    public class CommandLine
    {
        private readonly ProcessStartInfo m_startInfo;

        public event EventHandler Exited;
        public event EventHandler<DataEventArgs> OutputDataReceived;
        public event EventHandler<DataEventArgs> ErrorDataReceived;

        public CommandLine(string applicationName, string arguments, string workingDirectory)
            : this(applicationName, arguments, workingDirectory, false)
        {
        }

        public CommandLine(string applicationName, string arguments, string workingDirectory, bool requireAdminMode)
        {
            m_startInfo = new ProcessStartInfo(applicationName, arguments);
            m_startInfo.WorkingDirectory = workingDirectory;
            if (requireAdminMode)
            {
                // Elevation goes through the shell's "runas" verb, which allows no redirection.
                m_startInfo.UseShellExecute = true;
                m_startInfo.Verb = "runas";
            }
            else
            {
                m_startInfo.UseShellExecute = false;
                m_startInfo.CreateNoWindow = true;
                m_startInfo.RedirectStandardOutput = true;
                m_startInfo.RedirectStandardError = true;
            }
        }

        /// <summary>
        /// Starts the program and returns at once. A program that cannot be started throws here.
        /// </summary>
        public void BeginRun()
        {
            Process process = new Process();
            process.StartInfo = m_startInfo;
            if (m_startInfo.RedirectStandardOutput)
            {
                process.OutputDataReceived += (sender, e) => RaiseLine(OutputDataReceived, e.Data);
                process.ErrorDataReceived += (sender, e) => RaiseLine(ErrorDataReceived, e.Data);
            }
            process.Start();
            if (m_startInfo.RedirectStandardOutput)
            {
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
            }

            Thread waitThread = new Thread(() =>
            {
                // WaitForExit without a timeout also waits until both redirected streams reached
                // their end, so every line has been raised before Exited.
                process.WaitForExit();
                process.Dispose();
                Exited?.Invoke(this, EventArgs.Empty);
            });
            waitThread.IsBackground = true;
            waitThread.Start();
        }

        private void RaiseLine(EventHandler<DataEventArgs> handler, string line)
        {
            // A null line only marks the end of the stream.
            if (line != null)
            {
                handler?.Invoke(this, new DataEventArgs(line));
            }
        }
    }
}
