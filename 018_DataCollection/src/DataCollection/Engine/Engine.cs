/*
 * Runs the data-collection lifecycle as a process-wide singleton: applying a policy, starting,
 * stopping and reloading the collection tasks, and serving one-shot CLI requests. ApplyPolicy,
 * Start and Stop all take _guard. Because C# locks are reentrant on the same thread, ApplyPolicy
 * can call Start, Stop or Reload while it holds the lock. Policy tasks are built from the policy's
 * archive list through CreateTasks, kept in _tasks, and started or stopped as a group. CLI
 * requests build their own archives and tasks the same way but never enter _tasks.
 */
using DataCollection.Connectors;
using DataCollection.Const;
using DataCollection.Entities;
using DataCollection.Entities.Interfaces;
using DataCollection.Entities.Tasks;
using DataCollection.Helper;
using DataCollection.Parsers;
using DataCollection.Settings;
using EPNetUtils.Core;
using EPNetUtils.Helper.Log;
using EPNetUtils.Helper.Tasks;
using System;
using System.Collections.Generic;
using System.IO;
using Telemetry.Core.Tasks;

namespace DataCollection.Engine
{
    public class Engine
    {
        #region Members

        /// <summary>
        /// Tasks built from the current policy. Start and Reload replace the whole list; Stop stops
        /// the tasks but leaves them in the list.
        /// </summary>
        private List<TaskBase> _tasks = new List<TaskBase>();
        /// <summary>
        /// Set only after Start has completed every step. ApplyPolicy reads it to choose between
        /// Start, Reload and Stop.
        /// </summary>
        bool Started = false;

        /// <summary>
        /// Serializes ApplyPolicy, Start and Stop. Reload runs under it when ApplyPolicy calls it.
        /// </summary>
        public readonly object _guard = new object();

        /// <summary>
        /// Schedulers task
        /// </summary>
        private List<ScheduledTask> _tasksTimer = new List<ScheduledTask>();

        #endregion

        #region Constructor & Singelton
        private Engine()
        {
        }
        private static readonly Engine _instance = new Engine();
        public static Engine Instance
        {
            get
            {
                return _instance;
            }
        }
        private static Type _source = typeof(Engine);
        #endregion

        #region Public

        /// <summary>
        /// Loads a policy string and brings the engine in line with it. If the policy is enabled
        /// and the engine is running, it reloads the tasks; if enabled and stopped, it starts; if
        /// disabled and running, it stops; if disabled and stopped, it does nothing. When Init does
        /// not report Succeeded, the engine is left as it was. Any exception is logged and followed
        /// by Stop.
        /// </summary>
        public void ApplyPolicy(string policy)
        {
            try
            {
                lock(_guard)
                {
                    if (Policy.Instance.Init(policy) != InitPolicy.Succeeded)
                    {
                        return;
                    }

                    if(Policy.Instance.Info.Enabled)
                    {
                        if (Started)
                        {
                            Reload();
                        }
                        else
                        {
                            Start();
                        }
                    }
                    else
                    {
                        if (Started)
                        {
                            Stop();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                CallbackLogManager.Instance.ErrorFormat(_source, "Exception occurred apply policy, exception: {0}", ex.ToString());
                Stop();
            }
        }
        /// <summary>
        /// Initialises the policy and, only if it is enabled, first brings up the remediation
        /// connector, the data folder, the user GUID and periodic collection. It then builds and
        /// starts the policy tasks and schedules the weekly telemetry ping. A disabled policy
        /// returns early with Started still false. Started is set last, so a failure at any step
        /// leaves it false, and the catch then calls Stop.
        /// </summary>
        public void Start()
        {
            try
            {
                lock (_guard)
                {
                    CallbackLogManager.Instance.Info(_source, "---------------------------- Engine Starting ----------------------------");

                    Policy.Instance.Init();

                    if (!Policy.Instance.Info.Enabled)
                    {
                        return;
                    }

                    RemediationConnector.Instance.Initialize();
                    Directory.CreateDirectory(Constants.DataCollectionDir); // create dc dir if not exist
                    RegistrysHelper.SetUserGuid();

                    PostCollection.Instance.RunPeriodicCollect();

                    // Clearing first means a repeated Start replaces the task list instead of
                    // appending a second copy of each task.
                    _tasks.Clear();
                    _tasks.AddRange(CreateTasks(Policy.Instance.Info.UploadConfig.Archives));
                    StartTasks(_tasks);

                    ConfigureTelemetry();
                    Started = true;
                }
            }
            catch (Exception ex)
            {
                CallbackLogManager.Instance.ErrorFormat(_source, "Exception occurred during Engine start, exception: {0}", ex.ToString());
                Stop();
            }
        }
        /// <summary>
        /// Clears Started, then stops the policy tasks, periodic collection and the remediation
        /// connector, in that order. This is also the fallback for ApplyPolicy and Start, so it can
        /// run when nothing was started. Its own exceptions are only logged.
        /// </summary>
        public void Stop()
        {
            try
            {
                lock (_guard)
                {
                    Started = false;
                    StopTasks(_tasks);
                    PostCollection.Instance.Stop();
                    RemediationConnector.Instance.Deinitialize();
                    CallbackLogManager.Instance.Info(_source, "---------------------------- Engine Stopping ----------------------------");
                }
            }
            catch (Exception ex)
            {
                CallbackLogManager.Instance.ErrorFormat(_source, "Exception occurred during Engine stop, exception: {0}", ex.ToString());
            }
        }
        /// <summary>
        /// Rebuilds the tasks from the policy that is already loaded. It does not touch the
        /// remediation connector, periodic collection or telemetry.
        /// </summary>
        public void Reload()
        {
            CallbackLogManager.Instance.Info(_source, "Reloading tasks");
            // The stopped tasks leave the list, so that only the new policy's tasks start.
            StopTasks(_tasks);
            _tasks.Clear();
            _tasks.AddRange(CreateTasks(Policy.Instance.Info.UploadConfig.Archives));
            StartTasks(_tasks);
        }

        /// <summary>
        /// Runs a one-shot CLI request. The command is split on single spaces, and each token is
        /// handled on its own: a server prefix chooses the upload targets and a keyword chooses
        /// what to collect. For example, "sba_za:reports za:dump:a.dmp" gives one archive of all
        /// reports for both servers, plus one archive of AntexDumpDir/a.dmp for ZA if that file
        /// exists. Every exception, including one from a null command, is logged and swallowed.
        /// </summary>
        public void CliCommand(String command)
        {
            try
            {
                string[] commands = command.Split(' ');
                List<Archive> archives = new List<Archive>();

                for (int i=0; i<commands.Length; ++i)
                {
                    Archive archive = new Archive();
                    archive.Task.Type = TaskType.Cli;
                    ConfiguredServers(archive, commands[i]);
                    // A token with no server is honoured only for clean, which deletes old data,
                    // or for path, which needs no upload target. Any other token without a server
                    // aborts the whole command, and archives already gathered from earlier tokens
                    // are dropped.
                    if (archive.Task.DestServers.Count == 0)
                    {
                        if (commands[i].Contains("clean"))
                        {
                            DeleteOldData();
                            continue;
                        }

                        if (!commands[i].Contains("path"))
                        {
                            CallbackLogManager.Instance.WarnFormat(_source, "Servers list are empty, ignoring cli request");
                            return;
                        }
                    }
                    // dumps is tested before dump, and reports before report, because each plural
                    // contains its singular and would otherwise fall into the single-item branch.
                    // The branches are tried in order, so the first keyword found wins.
                    if (commands[i].Contains("dumps"))
                    {
                        archive.Task.Info = EventType.AntexDumpGeneration.ToString();
                        archive.DataToCollect.AntexDump = new AntexDump();
                        archive.DataToCollect.AntexDump.AllDumps = true;
                    }
                    else if (commands[i].Contains("dump"))
                    {
                        archive.Task.Info = EventType.AntexDumpGeneration.ToString();
                        archive.DataToCollect.AntexDump = new AntexDump();

                        // Only the text after dump: is used, resolved under AntexDumpDir. A
                        // missing file, or one outside that folder, skips this token.
                        String dump = ExtractPath(Constants.AntexDumpDir, commands[i], "dump:");
                        if (string.IsNullOrEmpty(dump))
                        {
                            continue;
                        }
                        archive.FileToCollect = dump;
                    }
                    else if (commands[i].Contains("reports"))
                    {
                        archive.Task.Info = EventType.EFRreportGeneration.ToString();
                        archive.DataToCollect.ForensicsReport = new ForensicsReport();
                        archive.DataToCollect.ForensicsReport.AllReports = true;
                    }
                    else if (commands[i].Contains("report"))
                    {
                        archive.Task.Info = EventType.EFRreportGeneration.ToString();
                        archive.DataToCollect.ForensicsReport = new ForensicsReport();

                        // Here the named entry has to be a directory under EfrEventsDir, not a
                        // file.
                        string report = ExtractPath(Constants.EfrEventsDir, commands[i], "report:", true);
                        if (String.IsNullOrEmpty(report))
                        {
                            continue;
                        }
                        archive.FileToCollect = report;
                    }
                    else if (commands[i].Contains(@"path:"))
                    {
                        string file = ExtractPath(Constants.DataCollectionDir, commands[i], "path:");
                        if (String.IsNullOrEmpty(file))
                        {
                            continue;
                        }

                        // A path token is collected at once through PostCollection instead of
                        // becoming an archive, so no task is created for it.
                        PostCollection.Instance.RunCollectSingleFile(file);
                        continue;
                    }
                    else
                    {
                        continue;
                    }
                    archives.Add(archive);
                }

                if (archives.Count == 0)
                {
                    return;
                }

                // These tasks are kept only in this local list, not in _tasks, so Stop and Reload
                // do not reach them.
                List<TaskBase> tasks = new List<TaskBase>();
                tasks.AddRange(CreateTasks(archives));
                StartTasks(tasks);
            }
            catch (Exception ex)
            {
                CallbackLogManager.Instance.ErrorFormat(_source, ex.ToString());
            }
        }

        /// <summary>
        /// Takes everything after the first occurrence of pattern in str and joins it to dir. It
        /// returns the result only if that path stays under dir and exists as a file, or as a
        /// directory when isDir is set; otherwise it logs and returns null. For example, dir /data
        /// with token "sba:path:x/a.zip" gives /data/x/a.zip. Path.Combine returns a rooted
        /// remainder unchanged, and .. segments can climb out of dir, so the combined path is
        /// checked rather than the raw text.
        /// </summary>
        private string ExtractPath(string dir, string str, string pattern, bool isDir = false)
        {
            int index = str.IndexOf(pattern);
            if (index == -1)
            {
                return null;
            }
            string path = Path.Combine(dir, str.Substring(index + pattern.Length));

            if (!IsInsideDirectory(dir, path))
            {
                CallbackLogManager.Instance.ErrorFormat(_source, "CLI single File: {0} to collect is outside of {1}", path, dir);
                return null;
            }

            if (isDir)
            {
                if (!Directory.Exists(path))
                {
                    CallbackLogManager.Instance.ErrorFormat(_source, "CLI single File: {0} to collect not exist", path);
                    return null;
                }
            }
            else if (!File.Exists(path))
            {
                CallbackLogManager.Instance.ErrorFormat(_source, "CLI single File: {0} to collect not exist", path);
                return null;
            }

            return path;
        }

        /// <summary>
        /// Compares full, normalised paths without regard to case. The base gets exactly one
        /// trailing separator, so a sibling folder that shares the prefix fails. With base C:\dc,
        /// C:\dc\a passes but C:\dc2\a does not, and C:\dc itself also fails. Any error from
        /// GetFullPath, such as invalid characters, counts as outside.
        /// </summary>
        private static bool IsInsideDirectory(string baseDir, string path)
        {
            try
            {
                string root = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Adds upload targets from the token's prefix. The combined forms are tested first:
        /// za_sba: contains sba: and sba_za: contains za:, so either would otherwise get only one
        /// server. A token with no known prefix leaves the list empty, which CliCommand treats as
        /// having no server.
        /// </summary>
        private void ConfiguredServers(Archive archive, String token)
        {
            if (token.Contains("sba_za:") || token.Contains("za_sba:"))
            {
                archive.Task.DestServers.Add(DestServer.SBA);
                archive.Task.DestServers.Add(DestServer.ZA);
            }
            else if (token.Contains("sba:"))
            {
                archive.Task.DestServers.Add(DestServer.SBA);
            }
            else if (token.Contains("za:"))
            {
                archive.Task.DestServers.Add(DestServer.ZA);
            }
        }

        /// <summary>
        /// Deletes every subdirectory of DataCollectionDir through IOHelper, while files lying
        /// directly in that folder are kept. Directory.GetDirectories throws if the folder does not
        /// exist.
        /// </summary>
        public void DeleteOldData()
        {
            CallbackLogManager.Instance.InfoFormat(_source, "Deleting old directories");
            var directories = Directory.GetDirectories(Constants.DataCollectionDir, "*");

            foreach (string dir in directories)
            {
                IOHelper.DeleteFolder(dir);
            }
        }
        #endregion

        #region Private
        
        /// <summary>
        /// Maps each archive to a task through TaskFactory. Archives for which it returns null are
        /// logged and left out, so the result can be shorter than the input. An empty input gives
        /// an empty list.
        /// </summary>
        public List<TaskBase> CreateTasks(List<Archive> archives)
        {
            CallbackLogManager.Instance.Info(_source, "Filling tasks");
            List<TaskBase> tasks = new List<TaskBase>();
            foreach (Archive archive in archives)
            {
                TaskBase task = TaskFactory.GetTask(archive);
                if (task == null)
                {
                    CallbackLogManager.Instance.WarnFormat(_source, "Archive Name: {0}, Info: {1} not supported", archive.Task.Type.ToString(), archive.Task.Info);
                    continue;
                }
                tasks.Add(task);
            }
            return tasks;
        }

        /// <summary>
        /// Starts the tasks in list order. List.ForEach does not catch, so an exception from one
        /// task leaves the later tasks unstarted and passes up to the caller's catch.
        /// </summary>
        public void StartTasks(List<TaskBase> tasks)
        {
            CallbackLogManager.Instance.Info(_source, "Starting tasks");
            tasks.ForEach(t => t.Start());
        }

        /// <summary>
        /// Stops the tasks in list order, with the same early exit on an exception as StartTasks.
        /// </summary>
        public void StopTasks(List<TaskBase> tasks)
        {
            CallbackLogManager.Instance.Info(_source, "Stoping tasks");
            tasks.ForEach(t => t.Stop());
        }

        /// <summary>
        /// Schedules a weekly ping with the shared Scheduler and keeps a reference to it in
        /// _tasksTimer. Engine never removes that reference.
        /// </summary>
        private void ConfigureTelemetry()
        {
            ScheduledTask zlTelemetryTask = new WeeklyPingTask("Weekly Telemetry for data collection", TelemetryInformation.Ping);
            Scheduler.instance.ScheduleTask(zlTelemetryTask);

            try
            {
                _tasksTimer.Add(zlTelemetryTask);
            }
            catch (Exception ex)
            {
                CallbackLogManager.Instance.Error(_source, "Failed to load telemetry ScheduledTask", ex);
            }
        }
        #endregion
    }
}
