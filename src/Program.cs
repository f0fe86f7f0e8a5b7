#region Usings

using System;
using System.ServiceProcess;
using System.Windows.Forms;
using Fenlalio.CommonLibrary.Entities;
using Fenlalio.CommonLibrary.Entities.Vortalreceiver;
using Fenlalio.CommonLibrary.WindowsServicesBase.Tester;

#endregion

namespace AlneDex.Communication.ConsumerJob.Service
{
    internal static class ConsumerJobProgram
    {
        #region Methods

        private static void Main(string[] args)
        {
            // Registers the entity types from the assembly holding FenlalioPackage so the
            // deserializer can resolve them; this must run before either the tester or the service
            // starts.
            BaseEntityDeserializer.AddAssemblyTypes(typeof(FenlalioPackage).Assembly);
            
            // The "/debug" switch is matched without regard to case and only as the first
            // argument; anything else runs as a Windows service.
            if (args.Length > 0 && args[0].ToLower().Equals("/debug"))
            {
                // The job is hosted in a Windows Forms tester so it can be run without installing
                // the service.
                Application.Run(new JobTester(new PooledConsumerJob()));
            }
            else
            {
                ServiceBase[] ServicesToRun;
                ServicesToRun = new ServiceBase[] { new PooledConsumerJob() };
                ServiceBase.Run(ServicesToRun);
            }
        }

        #endregion
    }
}
