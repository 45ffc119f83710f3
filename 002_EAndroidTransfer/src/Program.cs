using System.ServiceProcess;

namespace EAndroidTransfer
{
    static class Program
    {
        /// <summary>
        /// Ponto de entrada principal para a aplicação.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] 
			{ 
				new EAndroidTransf() 
			};
            // Blocks until the service stops; meant to be started by the Service Control Manager.
            ServiceBase.Run(ServicesToRun);
        }
    }
}
