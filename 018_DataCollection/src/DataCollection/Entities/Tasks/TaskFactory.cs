/*
 * Picks the task class from the archive's task type: OnEvent tasks watch for new files and Cli
 * tasks collect once. Any other type yields null.
 */
using DataCollection.Const;
using DataCollection.Entities.Interfaces;
using System;
using System.Threading.Tasks;

namespace DataCollection.Entities.Tasks
{
    public class TaskFactory
    {
        public static TaskBase GetTask(Parsers.Archive archive)
        {

            switch (archive.Task.Type)
            {
                case Const.TaskType.OnEvent:
                    return new TaskOnEvent(archive);
                case Const.TaskType.Cli:
                    return new TaskCli(archive);
                default:
                    return null;
            }
        }
    }
}
