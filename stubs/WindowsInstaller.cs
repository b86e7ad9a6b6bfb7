// Stand-in for the Windows Installer (MsiInstallProduct): there is no Windows Installer on
// this machine, so a package file is accepted when it exists, and nothing is installed.
using System.IO;

namespace WindowsInstaller
{
    public static class Installer
    {
        public const uint ErrorSuccess = 0;
        public const uint ErrorFileNotFound = 2;
        public const uint ErrorInstallUserExit = 1602;

        public static uint InstallProduct(string packagePath, string commandLine)
        {
            return File.Exists(packagePath) ? ErrorSuccess : ErrorFileNotFound;
        }
    }
}
