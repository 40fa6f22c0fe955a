using System;
using BackupAndRestoration.Entities;
using static BackupAndRestoration.Globals.Enumerations;

namespace BackupAndRestoration.Interfaces
{
    /// <summary>
    /// One detection: scores each backup event of a process and reports its rank.
    /// </summary>
    public interface IDetection<T>
    {
        event EventHandler<DetectEventArgs> DetectEvent;

        DetectionMode DetectionMode { get; }

        TriggerType TriggerType { get; }

        void Process(object sender, T args);

        int CalcRank(object sender, T args, ref string desc);

        void Stop();

        void PolicyChangedEvent();
    }
}
