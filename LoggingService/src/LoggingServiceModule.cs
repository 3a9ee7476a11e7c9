/*
 * Prism module exported through MEF; its Initialize only writes one NLog message when the module
 * loads.
 */
using NLog;
using Prism.Mef.Modularity;
using Infrastructure;

namespace LoggingService
{
    [ModuleExport(typeof(LoggingServiceModule))]

    public class LoggingServiceModule : Prism.Modularity.IModule

    {
        private static Logger logger = LogManager.GetCurrentClassLogger();
        public void Initialize()
        {
            logger.Info("Recording Service Initialized");
        }
    }
}
