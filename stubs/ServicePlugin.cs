// Stand-in for the ESD service host's plug-in base class: the host (a Windows service)
// creates each plug-in, calls Start() when the service starts and Stop() when it stops.
namespace Intuit.Spc.Esd.WinClient.Application.UpdateService
{
    public abstract class ServicePlugin
    {
        protected ServicePlugin(string name)
        {
        }

        public abstract void Start();

        public abstract void Stop();
    }
}
