/*
 * Stand-in for the Windows API Code Pack's KnownFolders (not served by the registries here): only
 * LocalAppData.Path, the current user's local application data folder.
 */
using System;

namespace Microsoft.WindowsAPICodePack.Shell
{
    public static class KnownFolders
    {
        public static KnownFolder LocalAppData { get; } = new KnownFolder(Environment.SpecialFolder.LocalApplicationData);
    }

    public class KnownFolder
    {
        private readonly Environment.SpecialFolder _folder;

        public KnownFolder(Environment.SpecialFolder folder)
        {
            _folder = folder;
        }

        public string Path => Environment.GetFolderPath(_folder);
    }
}
