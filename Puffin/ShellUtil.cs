/*
 * Registers this executable as a browser for the http and https schemes for the current user,
 * then opens Windows' default-apps settings, where the user confirms the choice.
 */
using System;
using System.Diagnostics;
using Microsoft.Win32;

namespace Puffin
{
    static class ShellUtil
    {
        const string kProgId = "PuffinURL";
        const string kCapabilitiesKey = @"Software\ZenraTro\Puffin\Capabilities";

        public static void SetDefaultBrowser()
        {
            // "--" makes the shell take the next argument as initialURL, even when it starts
            // with a dash.
            string exePath = Process.GetCurrentProcess().MainModule.FileName;
            using (var command = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + kProgId + @"\shell\open\command"))
            {
                command.SetValue("", String.Format("\"{0}\" -- \"%1\"", exePath));
            }

            using (var urlAssociations = Registry.CurrentUser.CreateSubKey(kCapabilitiesKey + @"\URLAssociations"))
            {
                urlAssociations.SetValue("http", kProgId);
                urlAssociations.SetValue("https", kProgId);
            }

            using (var registeredApplications = Registry.CurrentUser.CreateSubKey(@"Software\RegisteredApplications"))
            {
                registeredApplications.SetValue("Puffin", kCapabilitiesKey);
            }

            Process.Start("ms-settings:defaultapps");
        }
    }
}
