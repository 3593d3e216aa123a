/*
 * Watches a launched process for early crashes and keeps the count as a one-line number in a file
 * in the app data folder. StartToCheck hooks the process's exit event and also runs a background
 * loop that sends a heartbeat to its main window once a second. A nonzero exit code or a timed-out
 * heartbeat adds one to the counter, at most once per instance. Any exit cancels the loop. On a
 * later launch, HasLaunchCrash reads the counter and CleanupCrashCounter deletes it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace Puffin.CS
{
    sealed class LaunchCrashChecker
    {
        private static string CrashCounterFile { get { return System.IO.Path.Combine(AppCommonDefines.AppDataFolder, AppCommonDefines.kCrashCounterFile); } }

        public static bool HasLaunchCrash
        {
            get
            {
                string crashCounterFile = CrashCounterFile;
                if (File.Exists(crashCounterFile))
                {
                    using (StreamReader sr = new StreamReader(crashCounterFile))
                    {
                        string content = sr.ReadLine();
                        // With the threshold of 2, a file holding 3 reports a crash and a file
                        // holding 2 does not.
                        ushort counter = Convert.ToUInt16(content, 10);
                        return counter > AppCommonDefines.kLaunchCrashCounterThreshold;
                    }
                }
                else
                {
                    return false;
                }
            }
        }

        public static void CleanupCrashCounter()
        {
            File.Delete(CrashCounterFile);
        }

        public async Task StartToCheck(Int32 puffinPid)
        {
            Process puffinProcess = Process.GetProcessById(puffinPid);

            if (puffinProcess.ProcessName != "Puffin")
            {
                throw new ArgumentException("Target process is not Puffin.");
            }

            var cancelTokenSource = new CancellationTokenSource();
            // Without this, Exited is never raised, so an exit would go unseen.
            puffinProcess.EnableRaisingEvents = true;
            EventHandler processExitHandler = null;
            processExitHandler = (sender, args) =>
            {
                // Detaching makes the handler run once. Cancelling the token makes the loop throw
                // OperationCanceledException at its next check, and StartToCheck catches that and
                // returns quietly.
                puffinProcess.Exited -= processExitHandler;
                if (puffinProcess.ExitCode != 0)
                {
                    DoLaunchCrashActions();
                }
                cancelTokenSource.Cancel();
            };
            puffinProcess.Exited += processExitHandler;

            bool isHealthy = false;
            var healthyCheckTask = DoHealthyCheck(puffinProcess, cancelTokenSource.Token);
            try
            {
                isHealthy = await healthyCheckTask;
                if (!isHealthy)
                {
                    DoLaunchCrashActions();
                }
            }
            catch (OperationCanceledException)
            {
                return;
            }

        }

        private Task<bool> DoHealthyCheck(Process puffinProcess, CancellationToken cancelToken)
        {
            return Task.Run(async () => 
            {
                // Runs 31 rounds (times 0 through 30). Each round waits one second before pinging.
                for (int times=0; times <= AppCommonDefines.kLaunchCrashDuration; ++times)
                {
                    cancelToken.ThrowIfCancellationRequested();

                    await Task.Delay(1000);
                    IntPtr response = WindowsAPI.SendMessageTimeout(puffinProcess.MainWindowHandle, AppCommonDefines.WM_USER_HEARTBEAT, UIntPtr.Zero, IntPtr.Zero, WindowsAPI.SendMessageTimeoutFlags.SMTO_BLOCK, 30000, UIntPtr.Zero);
                    // A zero result counts as a hang only when the error is ERROR_TIMEOUT. A zero
                    // result with any other error lets the loop continue.
                    if (response == IntPtr.Zero && Marshal.GetLastWin32Error() == (int)WindowsAPI.Error.ERROR_TIMEOUT)
                    {
                        return false;
                    }
                }
                return true;
            });
        }

        private void DoLaunchCrashActions()
        {
            // The flag stops a second count when both the hang check and a nonzero exit fire in
            // the same run; the lock keeps the two threads from both passing it.
            lock (m_lock)
            {
                if (!m_didLaunchCrashActions)
                {
                    IncreaseCrashCounter();

                    m_didLaunchCrashActions = true;
                }
            }
        }

        private void IncreaseCrashCounter()
        {
            // Starts from zero when there is no file, so the first crash writes 1, and a file
            // holding 2 becomes 3.
            UInt32 crashCounter = 0;
            string counterFile = CrashCounterFile;
            if (File.Exists(counterFile))
            {
                using (StreamReader sr = new StreamReader(counterFile))
                {
                    string content = sr.ReadLine();
                    crashCounter = Convert.ToUInt16(content, 10);
                }
            }

            // Overwrites the file with only the new count.
            using (StreamWriter sw = new StreamWriter(counterFile))
            {
                sw.WriteLine(++crashCounter);
                sw.Flush();
            }
        }

        private Boolean m_didLaunchCrashActions = false;
        private readonly object m_lock = new object();
    }
}
