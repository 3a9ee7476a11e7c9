/*
 * Registers the assembly as a Prism module through MEF; initialization only writes an info log
 * entry and sets up nothing else.
 */
using Infrastructure;
using Prism.Mef.Modularity;
using Prism.Modularity;
using System.ComponentModel.Composition;

namespace TTLService
{
    [ModuleExport(typeof(TTLServiceModule))]
    public class TTLServiceModule : IModule
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
       public void Initialize()
        {
            logger.Info("TTL Service Initialized");
        }

    }
}
