/*
 * Disposable path watcher that can set or add watched paths and start watching.
 */
using System;

namespace FenmeZo
{
    public interface IWatcher : IDisposable
    {
        void SetWatchPath(string path);
        void AddWatchPath(string path);
        void Start();
    }
}
