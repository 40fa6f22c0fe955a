using System;
using BackupAndRestoration.Entities;

namespace BackupAndRestoration.Interfaces
{
    /// <summary>
    /// Runs a set of detections on each backup event and raises their alerts.
    /// </summary>
    public interface IManageDetections<T>
    {
        event EventHandler<DetectEventArgs> DetectProcessEvent;

        event EventHandler<DetectEventArgs> DetectFileEvent;

        void Detection(object sender, T args);

        void Stop();
    }
}
