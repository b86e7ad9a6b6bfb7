using System;
using Intuit.Spc.Esd.WinClient.Application;

namespace ServiceHost
{
    /// <summary>
    /// The service host's part: creates the plug-in, starts it, and stops it on Enter or at the end of input
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            UpdateServicePlugin plugin = new UpdateServicePlugin();
            plugin.Start();
            Console.WriteLine("Update Service Plugin started; press Enter to stop");
            Console.ReadLine();
            plugin.Stop();
        }
    }
}
