/*
 * Exercises shared settings through the types that the CrashUploader alias binds. One test follows
 * how the opt-in flag and the device id are read from the current user's registry key and puts
 * back whatever the key held before. The other moves XDG_DATA_HOME to a temporary folder so that
 * the launch crash counter is read from and removed there and not from the user's own data folder.
 */
extern alias CrashUploader;

using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using CrashUploader::Puffin.CS;
using Xunit;

namespace Puffin.Tests
{
    /// <summary>
    /// Through CrashUploader.exe, which compiles the same files as Puffin.exe.
    /// </summary>
    public class SharedStateTests
    {
        [Fact]
        public void OptInAndDeviceIdFollowTheRegistry()
        {
            const string keyPath = @"Software\ZenraTro\Puffin";
            RegistryKey existing = Registry.CurrentUser.OpenSubKey(keyPath);
            // The names, values and kinds of any existing key are kept so the finally block can
            // rebuild it exactly.
            var saved = existing?.GetValueNames().Select(name => Tuple.Create(name, existing.GetValue(name), existing.GetValueKind(name))).ToList();
            try
            {
                Registry.CurrentUser.DeleteSubKeyTree(keyPath, false);
                // With the key missing, opt-in reads as true and the device id as an empty string.
                Assert.True(AppCommonDefines.IsOptInImprovePuffin);
                Assert.Equal("", AppCommonDefines.DeviceId);

                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(keyPath))
                {
                    Assert.True(AppCommonDefines.IsOptInImprovePuffin);
                    Assert.Equal("", AppCommonDefines.DeviceId);

                    key.SetValue("isOptInImprovePuffin", "0");
                    // A string "0" leaves opt-in on; only a DWord 0 turns it off.
                    Assert.True(AppCommonDefines.IsOptInImprovePuffin);
                    key.SetValue("isOptInImprovePuffin", 0, RegistryValueKind.DWord);
                    Assert.False(AppCommonDefines.IsOptInImprovePuffin);

                    key.SetValue("deviceId", "device-7");
                    Assert.Equal("device-7", AppCommonDefines.DeviceId);
                }
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(keyPath, false);
                if (saved != null)
                {
                    using (RegistryKey key = Registry.CurrentUser.CreateSubKey(keyPath))
                    {
                        saved.ForEach(value => key.SetValue(value.Item1, value.Item2, value.Item3));
                    }
                }
                else if (Registry.CurrentUser.OpenSubKey(@"Software\ZenraTro").SubKeyCount == 0)
                {
                    Registry.CurrentUser.DeleteSubKey(@"Software\ZenraTro");
                }
            }
        }

        [Fact]
        public void LaunchCrashNeedsACounterAboveTwo()
        {
            string dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
            try
            {
                string counterFile = Path.Combine(AppCommonDefines.AppDataFolder, "crash_counter");
                // This makes sure the data folder really moved before any file is written, so the
                // user's own counter is never touched.
                Assert.StartsWith(folder, counterFile);
                Directory.CreateDirectory(AppCommonDefines.AppDataFolder);
                Assert.False(LaunchCrashChecker.HasLaunchCrash);

                // A counter of 2 is not yet a launch crash; 3 is the first value that counts as
                // one.
                File.WriteAllText(counterFile, "2\n");
                Assert.False(LaunchCrashChecker.HasLaunchCrash);
                File.WriteAllText(counterFile, "3\n");
                Assert.True(LaunchCrashChecker.HasLaunchCrash);

                LaunchCrashChecker.CleanupCrashCounter();
                Assert.False(File.Exists(counterFile));
            }
            finally
            {
                // Restoring the earlier value puts the variable back; if it was unset before,
                // setting null removes it again.
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
                Directory.Delete(folder, true);
            }
        }
    }
}
