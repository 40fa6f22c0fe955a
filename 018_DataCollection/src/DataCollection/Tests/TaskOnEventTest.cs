/*
 * Manual test that loads the policy from files, builds a TaskOnEvent from the first archive in the
 * upload configuration, and registers it for event.db under a folder before running it.
 */
using DataCollection.Const;
using DataCollection.Entities.Tasks;
using DataCollection.Settings;
using Microsoft.VisualStudio.TestTools.UnitTesting;

namespace DataCollection.Tests
{
    [TestClass]
    public class TaskOnEventTest
    {
        [TestMethod]
        [Ignore("Run() waits for events until the task is stopped, and nothing here stops it; the watched folder is a fixed Windows desktop path.")]
        public void runTest( )
        {
            Policy.Instance.Init();
            // Policy.Instance.Init must run first, since Info is null until a policy is loaded;
            // Archives[0] also needs the policy to list at least one archive.
            TaskOnEvent taskOnEvent = new TaskOnEvent(Policy.Instance.Info.UploadConfig.Archives[0]);
            taskOnEvent.RegistarToEvent("event.db", @"C:\Users\testuser\Desktop\asdf\", EventType.EFRreportGeneration);

            taskOnEvent.Run();
        }
    }
}
