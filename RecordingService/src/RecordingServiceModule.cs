/*
 * Prism module exported for MEF discovery; on initialization it only logs an info message through
 * NLog.
 */
using NLog;
using Prism.Mef.Modularity;
using Prism.Modularity;

namespace RecordingService
{
    [ModuleExportAttribute(typeof(RecordingServiceModule))]
    public class RecordingServiceModule : IModule
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        public void Initialize()
        {
            logger.Info("Recording Service Initialized");
        }
    }
}
