using System.ServiceProcess;

namespace ValmeFen
{
    /// <summary>
    /// Service entry point. Hands the single RDPBruteForceBlocker instance to the service control
    /// manager.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] 
            { 
                new RDPBruteForceBlocker() 
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
