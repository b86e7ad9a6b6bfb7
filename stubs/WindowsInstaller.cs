// Stand-in for the Windows Installer (MsiInstallProduct): there is no Windows Installer on
// this machine, so a package file is accepted when it exists, nothing is installed and no
// user interface is shown.
using System;
using System.IO;

namespace WindowsInstaller
{
    public static class Installer
    {
        public const uint ErrorSuccess = 0;
        public const uint ErrorFileNotFound = 2;
        public const uint ErrorInstallUserExit = 1602;
        public const uint UILevelNone = 2;
        public const uint UILevelFull = 5;

        private static uint sUILevel = 1;

        // The user interface of the installs that follow (MsiSetInternalUI); returns the one before
        public static uint SetInternalUI(uint uiLevel, ref IntPtr window)
        {
            // Unlike MsiSetInternalUI, this never hands the previous window back in window.
            uint previous = sUILevel;
            sUILevel = uiLevel;
            return previous;
        }

        public static uint InstallProduct(string packagePath, string commandLine)
        {
            return File.Exists(packagePath) ? ErrorSuccess : ErrorFileNotFound;
        }
    }
}
