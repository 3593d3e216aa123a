/*
 * Shared constants and settings: minimum window size, launch-crash timing and threshold, the crash
 * counter file name and a heartbeat message id. The app data folder is built from the executing
 * assembly's title under the local app data known folder. The device id and the opt-in flag are
 * read again from the same per-user registry key on every access.
 */
using Microsoft.Win32;
using Microsoft.WindowsAPICodePack.Shell;
using System;
using System.Reflection;
using System.IO;

namespace Puffin.CS
{
    public static class AppCommonDefines
    {
        public enum COPYDATASTRUCT_TAG
        {
            REACT_PROPS = 1
        }

        public const int kAppWindowMinWidth = 436;
        public const int kAppWindowMinHeight = 82;

        public const int kLaunchCrashDuration = 30; // seconds
        /// <summary>
        /// LaunchCrashChecker.HasLaunchCrash compares against this with a strict greater-than, so a
        /// counter of 3 is the first to count as a launch crash.
        /// </summary>
        public const uint kLaunchCrashCounterThreshold = 2;
        public const string kCrashCounterFile = "crash_counter";

        // When Puffin window is still responsive, worker processes will try to call a message(WM) to the thread which creates Puffin window.
        // lParam = unused
        // wParam = unused
        public const int WM_USER_HEARTBEAT = 0x0400 + 0x1;

        public static string AppDataFolder
        {
            get
            {
                string appName = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyTitleAttribute>().Title;
                return Path.Combine(KnownFolders.LocalAppData.Path, appName);
            }
        }

        public static string DeviceId
        {
            get
            {
                // A missing key or value returns the empty string, never null.
                string id = String.Empty;
                using (RegistryKey rk = Registry.CurrentUser.OpenSubKey("Software\\ZenraTro\\Puffin"))
                {
                    if (rk == null)
                    {
                        return id;
                    }

                    object res = rk.GetValue("deviceId");
                    if (res == null)
                    {
                        return id;
                    }

                    id = res.ToString();
                    return id;
                }
            }
        }

        /// <summary>
        /// Defaults to true when the key is missing, when the value isn't a DWORD, or when reading
        /// throws (for example if the value doesn't exist). Only a DWORD of zero gives false,
        /// because Convert.ToBoolean maps any nonzero number to true.
        /// </summary>
        public static bool IsOptInImprovePuffin {
            get
            {
                using (RegistryKey rk = Registry.CurrentUser.OpenSubKey("Software\\ZenraTro\\Puffin"))
                {
                    if (rk == null)
                    {
                        return true;
                    }

                    try
                    {
                        RegistryValueKind kind = rk.GetValueKind("isOptInImprovePuffin");
                        if (kind != RegistryValueKind.DWord)
                        {
                            return true;
                        }
                        return Convert.ToBoolean(rk.GetValue("isOptInImprovePuffin"));
                    }
                    catch (Exception)
                    {
                        return true;
                    }
                }
            }
        }
    }
}
