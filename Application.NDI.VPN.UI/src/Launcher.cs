using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace Application.NDI.VPN.UI
{
    public static class Launcher
    {
        /// <summary>
        /// One token source for each program that ProcessLauncher started. Cancelling it ends that
        /// program.
        /// </summary>
        public static List<CancellationTokenSource> CancellationTokenSources { get; } = new List<CancellationTokenSource>();

        /// <summary>
        /// Starts the program with its standard streams redirected and no window, and begins the
        /// line reads. Returns null when the program cannot be started.
        /// </summary>
        public static Process? ProcessLauncher(string program, string arguments)
        {
            var process = new Process
            {
                StartInfo = new ProcessStartInfo(program, arguments)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                },
                EnableRaisingEvents = true
            };
            try
            {
                process.Start();
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.Message, program);
                process.Dispose();
                return null;
            }

            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            var cancel = new CancellationTokenSource();
            cancel.Token.Register(() =>
            {
                try
                {
                    process.Kill();
                }
                catch (Exception e)
                {
                    // The program has already ended, or its Process was released.
                    Trace.WriteLine(e.Message, program);
                }
            });
            lock (CancellationTokenSources)
            {
                CancellationTokenSources.Add(cancel);
            }
            return process;
        }
    }
}
