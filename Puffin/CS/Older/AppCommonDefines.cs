/*
 * Holds window and crash-counter constants, plus settings read per call from a per-user registry
 * key: the device id and the opt-in flag. The app data folder is derived from the executing
 * assembly's title.
 */
using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using Microsoft.WindowsAPICodePack.Shell;

namespace Puffin.CS
{
    public static class AppCommonDefines
    {
        public const int kAppWindowMinWidth = 436;
        public const int kAppWindowMinHeight = 82;

        public const int kLaunchCrashDuration = 30;
        public const uint kLaunchCrashCounterThreshold = 2;
        public const string kCrashCounterFile = "crash_counter";

        public const int WM_USER_HEARTBEAT = 1024 + 1;

        public enum COPYDATASTRUCT_TAG {
          REACT_PROPS = 1
        }

        public static string AppDataFolder
        {
            get
            {
                // Index 0 throws if the assembly has no AssemblyTitleAttribute.
                string appName = ((AssemblyTitleAttribute)Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyTitleAttribute), false)[0]).Title;
                return Path.Combine(KnownFolders.LocalAppData.Path, appName);
            }
        }

        /// <summary>
        /// Returns an empty string when the key or the value is absent, and the uploader then sends
        /// that empty string as the user field.
        /// </summary>
        public static string DeviceId
        {
            get
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\ZenraTro\\Puffin"))
                {
                    if (key == null)
                    {
                        return "";
                    }
                    var retDeviceId = key.GetValue("deviceId");
                    if(retDeviceId == null)
                    {
                        return "";
                    }
                    return retDeviceId.ToString();
                }
            }
        }

        /// <summary>
        /// Defaults to true when the key is missing, when the value is missing (GetValueKind
        /// throws), or when it is not a DWORD; only a DWORD of zero yields false.
        /// </summary>
        public static bool IsOptInImprovePuffin
        {
            get
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\ZenraTro\\Puffin"))
                {
                    if (key == null)
                    {
                        return true;
                    }
                    try
                    {
                        if (key.GetValueKind("isOptInImprovePuffin") != RegistryValueKind.DWord)
                        {
                            return true;
                        }
                        return Convert.ToBoolean(key.GetValue("isOptInImprovePuffin"));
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
