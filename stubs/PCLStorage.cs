/*
 * Stand-in for PCLStorage (not served by the registries here), read by the sqlite module:
 * FileSystem.Current.LocalStorage.Path, the current user's local application data folder.
 */
using System;

namespace PCLStorage
{
    public class FileSystem
    {
        public static FileSystem Current { get; } = new FileSystem();

        public LocalFolder LocalStorage { get; } = new LocalFolder();
    }

    public class LocalFolder
    {
        public string Path => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    }
}
