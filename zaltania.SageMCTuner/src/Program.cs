/*
 * Process entry point that hands one MCTunerService to ServiceBase.Run, which registers it with
 * the service control manager and dispatches its start and stop calls.
 */
using System.Configuration.Install;
using System.ServiceProcess;
using zaltania.SageMCTuner.Lib;

namespace zaltania.SageMCTuner
{
    static class Program
    {
        // Main function for the app
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] { new MCTunerService() };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
