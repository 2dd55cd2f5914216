using System;
using System.IO;

namespace App.Licensing
{
    /// <summary>
    /// Watches the license file while the owner keeps its code in a file, and loads it again when
    /// the file changes, so that the next Status validates the new code. A new ProductKey is
    /// watched from the next Update on, and a folder that does not exist yet from the first Update
    /// after it is made.
    /// </summary>
    internal sealed class FileWatcher : IDisposable
    {
        private FileSystemWatcher watcher;

        internal FileWatcher(ActivationClient owner)
        {
            Owner = owner;
        }

        internal ActivationClient Owner { get; set; }

        public void Update()
        {
            if (Owner.Kind != LicenseKind.File)
            {
                Dispose();
                return;
            }
            string path = Path.GetFullPath(Owner.ProductKey);
            if (watcher != null)
            {
                if (Path.Combine(watcher.Path, watcher.Filter) == path)
                {
                    return;
                }
                Dispose();
            }
            string folder = Path.GetDirectoryName(path);
            if (!Directory.Exists(folder))
            {
                return;
            }
            watcher = new FileSystemWatcher(folder, Path.GetFileName(path));
            watcher.NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.Size | NotifyFilters.FileName;
            watcher.Changed += OnChanged;
            watcher.Created += OnChanged;
            watcher.EnableRaisingEvents = true;
        }

        private void OnChanged(object sender, FileSystemEventArgs e)
        {
            Owner.TryLoad();
        }

        public void Dispose()
        {
            if (watcher != null)
            {
                watcher.Dispose();
                watcher = null;
            }
        }
    }
}
