using System.ServiceProcess;

namespace NorleNo
{
    /// <summary>
    /// Runs the service under the Service Control Manager.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            ServiceBase.Run(new NorleNo());
        }
    }
}
