/*
 * Prism module that MEF discovers through its export attribute; when Prism initializes it, it only
 * writes one info log entry.
 */
using Infrastructure.Export;
using NLog;
using Prism.Mef.Modularity;
using Prism.Modularity;
using Prism.Regions;

namespace YinPitchDetectionService
{
    [ModuleExport(typeof(YinPitchDetectionServiceModule))]
    public class YinPitchDetectionServiceModule : IModule
    {
        /// <summary>
        /// One static logger, named after this class, serves every instance.
        /// </summary>
        private static Logger logger = NLog.LogManager.GetCurrentClassLogger();

        public void Initialize()
        {
            logger.Info("Recording Service Initialized");

        }
    }
}
