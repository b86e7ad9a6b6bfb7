// Stand-in for the Windows Firewall (its globally open ports): there is no firewall to
// configure on this machine, so it only keeps the ports that are open in memory.
using System;
using System.Collections.Generic;

namespace WindowsFirewall
{
    public static class FirewallPorts
    {
        private static readonly Dictionary<string, string> sOpenPorts = new Dictionary<string, string>();

        public static void OpenPort(string name, int port, string protocol)
        {
            if (port <= 0 || port > 65535)
            {
                throw new ArgumentOutOfRangeException("port", port, "Not a port number");
            }

            lock (sOpenPorts)
            {
                sOpenPorts[protocol + "/" + port] = name;
            }
        }

        public static void ClosePort(int port, string protocol)
        {
            lock (sOpenPorts)
            {
                sOpenPorts.Remove(protocol + "/" + port);
            }
        }
    }
}
