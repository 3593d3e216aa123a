/*
 * Watches a running process named "Puffin" after launch and records a launch crash in a counter
 * file under the app data folder. StartToCheck subscribes to the process's Exited event and starts
 * a polling task. A nonzero exit code, or a window that times out responding to a message,
 * triggers DoLaunchCrashActions, which increments the counter at most once per instance.
 * HasLaunchCrash reads that counter, and CleanupCrashCounter deletes the file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace Puffin.CS
{
    /// <summary>
    /// Checks for Launch Crash state. 
    /// </summary>
    /// <remarks>It checks for 
    /// 1. Whether the Puffin crashed during the launch. ==> Increase LaunchCrashCounter
    /// 2. LaunchCrashCounter is over LaunchCrashCounterMax
    /// </remarks>
    internal sealed class LaunchCrashChecker
    {
        /// <summary>
        /// Guarded by m_lock because the Exited handler and the polling task can run on different
        /// threads and both may report a crash.
        /// </summary>
        private bool m_didLaunchCrashActions;
        private readonly object m_lock = new object();

        public static bool HasLaunchCrash
        {
            get
            {
                string counterFilePath = CrashCounterFile;
                if (!File.Exists(counterFilePath))
                    return false;

                using (StreamReader sr = new StreamReader(counterFilePath))
                {
                    // The counter is stored as decimal text on the first line. The result is true
                    // once three or more crashes are recorded, so 2 gives false and 3 gives true.
                    return (Convert.ToUInt16(sr.ReadLine(), 10) > 2u);
                }
            }
        }

        public static void CleanupCrashCounter()
        {
            File.Delete(CrashCounterFile);
        }

        private static string CrashCounterFile
        {
            get { return Path.Combine(AppCommonDefines.AppDataFolder, "crash_counter"); }
        }

        public async Task StartToCheck(int puffinPid)
        {
            Process puffinProcess = Process.GetProcessById(puffinPid);
            if (puffinProcess.ProcessName != "Puffin")
            {
                throw new ArgumentException("Target process is not Puffin.");
            }

            CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();

            // Without this, Exited is never raised and only the polling loop can detect a crash.
            puffinProcess.EnableRaisingEvents = true;
            // It is initialised to null first so the lambda can refer to itself when
            // unsubscribing.
            EventHandler processExitHandler = null;
            processExitHandler = (sender, args) =>
            {
                puffinProcess.Exited -= processExitHandler;

                if (puffinProcess.ExitCode != 0)
                {
                    DoLaunchCrashActions();
                }

                // Cancelling makes the polling loop throw at its next token check, and the await
                // below turns that into the swallowed OperationCanceledException.
                cancellationTokenSource.Cancel();
            };
            puffinProcess.Exited += processExitHandler;

            Task<bool> healthyTask = DoHealthyCheck(puffinProcess, cancellationTokenSource.Token);
            try
            {
                bool success = await healthyTask;
                if (!success)
                {
                    DoLaunchCrashActions();
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        private Task<bool> DoHealthyCheck(Process puffinProcess, CancellationToken cancelToken)
        {
            return Task.Run(async () =>
            {
                // Runs 31 probes (0 through 30), each after a one-second delay. A responsive
                // process therefore passes after about 31 seconds.
                for (int times = 0; times <= 30; ++times)
                {
                    cancelToken.ThrowIfCancellationRequested();

                    await Task.Delay(1000);

                    // send WM_USER + 1 with a timeout to determine whether the process is still responsive
                    IntPtr result = WindowsAPI.SendMessageTimeout(puffinProcess.MainWindowHandle, 1025u, UIntPtr.Zero, IntPtr.Zero, WindowsAPI.SendMessageTimeoutFlags.SMTO_BLOCK, 30000, UIntPtr.Zero);
                    // Only a zero result paired with this particular last-error code counts as a
                    // failure. A zero result with any other error lets the loop continue.
                    if ((result == IntPtr.Zero) && (Marshal.GetLastWin32Error() == 1460))
                    {
                        return false;
                    }
                }

                return true;
            });
        }
        private void DoLaunchCrashActions()
        {
            lock (m_lock)
            {
                // Keeps a hung window that later exits with a nonzero code from being counted
                // twice.
                if (!m_didLaunchCrashActions)
                {
                    IncreaseCrashCounter();
                    m_didLaunchCrashActions = true;
                }
            }
        }
        private void IncreaseCrashCounter()
        {
            // A missing file counts as zero, so the first crash writes 1.
            uint crashCounter = 0;
            string counterFilePath = CrashCounterFile;
            if (File.Exists(counterFilePath))
            {
                using (StreamReader sr = new StreamReader(counterFilePath))
                {
                    crashCounter = Convert.ToUInt16(sr.ReadLine(), 10);
                }
            }
            // StreamWriter replaces the file's contents, leaving only the new count.
            using (StreamWriter sw = new StreamWriter(counterFilePath))
            {
                sw.WriteLine(++crashCounter);
                sw.Flush();
            }
        }
    }
}
