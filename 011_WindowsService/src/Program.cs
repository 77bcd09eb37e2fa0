using System.ServiceProcess;

namespace WindowsService
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            // The process hosts this one Windows service; ServiceBase.Run blocks until the service
            // stops.
            ServiceBase[] ServicesToRun = new ServiceBase[]
            {
                new BelraNor()
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
