/*
 * Keeps a file-system watcher on a report or dump folder and collects each newly created matching
 * file. The watcher's Created handler runs on a separate thread: it pauses notifications for ten
 * seconds, stores the file path in filesToCollect and signals Event. The Run loop on the task
 * thread then wakes, checks SignalToStop and calls Collect. Stop halts the watcher before the base
 * Stop wakes and joins the loop.
 */
using EPNetUtils;
using EPNetUtils.Helper.Log;
using DataCollection.Const;
using DataCollection.Helper;
using System;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Threading.Tasks;
using EPNetUtils.Helper;
using DataCollection.Entities.Interfaces;

namespace DataCollection.Entities.Tasks
{
    public class TaskOnEvent : TaskBase
    {
        private static readonly string Antex64DumpSource = Constants.AntexDumpDir;

        private static Type _source = typeof(TaskOnEvent);
        private FileWatcher _fw;

        public TaskOnEvent(Parsers.Archive archive) : base(archive)
        {
        }

        public override void Run()
        {
            try
            {
                Register();
                while (true)
                {
                    CallbackLogManager.Instance.InfoFormat(_source, "Waiting for: {0} event to rise", Archive.Task.Info);
                    // Event auto-resets, so several files signaled while a Collect is running
                    // cause one more pass, not one pass per file.
                    Event.WaitOne();

                    if (SignalToStop)
                    {
                        break;
                    }

                    Collect();
                }  
            }
            catch (Exception e)
            {
                CallbackLogManager.Instance.ErrorFormat(_source, "Exception occurred during on event task, Exception:{0}", e.ToString());
            }
        }

        public override void Stop()
        {
            CallbackLogManager.Instance.ErrorFormat(_source, "{0} signaled to stop", this.Archive.Task.Info);

            if (_fw != null)
            {
                _fw.Stop();
            }

            base.Stop();
        }

        private void Register()
        {
            EventType eType = EnumsHelper.FromStringToEventTypeEnum(Archive.Task.Info);

            switch (eType)
            {
                case EventType.EFRreportGeneration:
                    RegistarToEvent(Constants.EfrReportDBFile, Constants.EfrEventsDir, eType);
                    break;
                case EventType.AntexDumpGeneration:
                    Directory.CreateDirectory(Antex64DumpSource);
                    RegistarToEvent(Constants.AntexDumpFile, Antex64DumpSource, eType);
                    break;
                // Nothing is registered for an unknown type, yet Run still enters its loop and
                // waits until Stop.
                default:
                    CallbackLogManager.Instance.ErrorFormat(_source, "Cannot registar for unknow event Type: {0}", eType.ToString());
                    break;
            }
        }

        private void OnEvent(object sender, FileSystemEventArgs e)
        {
            try
            {
                CallbackLogManager.Instance.ErrorFormat(_source, "Notification on event Name: {0}, Info: {1}", e.Name, e.FullPath);
                // Notifications stay off for ten seconds, so files created in that window raise no
                // event of their own. Afterwards the list holds only this path.
                _fw.Instance.EnableRaisingEvents = false;
         
                System.Threading.Thread.Sleep(TimeSpan.FromSeconds(10));

                _fw.Instance.EnableRaisingEvents = true;
                filesToCollect.Clear();
                filesToCollect.Add(e.FullPath);
                Event.Set();
            }
            catch (Exception s)
            {
                CallbackLogManager.Instance.ErrorFormat(_source, "Exception occurred during on event, Exception:{0}", s.ToString());
            }
        }

        public void RegistarToEvent(string filter, string path, EventType e)
        {
            _fw = new FileWatcher();
            _fw.Instance.Filter = filter;
            _fw.Instance.Path = path;
            _fw.Instance.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.LastAccess;
            // Subdirectories are watched because report files sit in per-report subfolders of the
            // events folder, matching the root\name\file layout that TaskCli builds.
            _fw.Instance.IncludeSubdirectories = true;
            _fw.Instance.Created += new FileSystemEventHandler(OnEvent);
            _fw.Start();
        }
    }
}
