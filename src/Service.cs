using System.ServiceProcess;

namespace DrariVan
{
    /// <summary>
    /// The Windows service that runs the scheduling in Execute.
    /// </summary>
    public class Service : ServiceBase
    {
        public Service()
        {
            ServiceName = "Batch Timer";
        }

        public static void Main()
        {
            ServiceBase.Run(new Service());
        }

        protected override void OnStart(string[] args)
        {
            Execute.Start();
        }

        protected override void OnStop()
        {
            Execute.Stop();
        }
    }
}
