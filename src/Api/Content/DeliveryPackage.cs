/*
 * A package that an application or component gets as an update, read from XML with one File
 * element per file. ContentSizeInBytes sums the sizes of those files. Install runs each file from
 * the package's Files folder in the application's persistent store through the Windows Installer,
 * in list order. After every file succeeds, it records the package as installed through
 * DeliveryPackageDataAccessor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Serialization;
using Intuit.Spc.Esd.Client.Common.Logging;
using Intuit.Spc.Esd.WinClient.Api.Internal.Content;
using Intuit.Spc.Esd.WinClient.Api.Internal.DataAccess;
using WindowsInstaller;

namespace Intuit.Spc.Esd.WinClient.Api.Content
{
    /// <summary>
    /// An update package of an application or component, with its files
    /// </summary>
    public class DeliveryPackage : UpdatePackage, IInstaller
    {
        private static readonly ClientLogger mLog = ClientLogger.GetInstance(MethodBase.GetCurrentMethod().DeclaringType);

        public DeliveryPackage()
        {
            // With an empty list, a package with no File elements has a size of 0, and Install
            // records it as installed without running anything.
            FileContent = new List<ContentFile>();
        }

        [XmlAttribute]
        public string ApplicationId { get; set; }

        // The application's or the component's id
        [XmlAttribute]
        public string TargetId { get; set; }

        [XmlAttribute]
        public bool HasEndUserLicenseAgreement { get; set; }

        [XmlAttribute]
        public bool Installed { get; set; }

        [XmlElement("File")]
        public List<ContentFile> FileContent { get; set; }

        /// <summary>
        /// Not serialized, because it is derived: files of 10 and 20 bytes give 30.
        /// </summary>
        [XmlIgnore]
        public long ContentSizeInBytes
        {
            get
            {
                long size = 0;
                foreach (ContentFile file in FileContent)
                {
                    size += file.Size;
                }

                return size;
            }
        }

        // Where the files go, under the application's persistent store
        public string GetFilesSubDirectory()
        {
            // A relative path such as Files\<UniqueId>, which Install joins to the persistent
            // store directory.
            return Path.Combine("Files", UniqueId);
        }

        // Hands the downloaded files to the Windows Installer, with its user interface or silently, then records the package installed
        public void Install(bool showUserInterface, IWin32Window owner, out bool cancelled)
        {
            cancelled = false;
            string persistentStoreDirectory = ApplicationDescriptor.GetExistingPersistentStoreDirectory(ApplicationId);
            // With no owner, the installer's dialogs get no parent window.
            IntPtr window = owner == null ? IntPtr.Zero : owner.Handle;
            // Set once before the loop, so the same UI level applies to every InstallProduct call
            // below.
            Installer.SetInternalUI(showUserInterface ? Installer.UILevelFull : Installer.UILevelNone, ref window);
            foreach (ContentFile file in FileContent)
            {
                string path = Path.Combine(persistentStoreDirectory, GetFilesSubDirectory(), file.Name);
                uint result = Installer.InstallProduct(path, string.Empty);
                mLog.Debug("Windows Installer returned " + result + " for " + path);
                // On user exit, the loop stops. Files installed before this one stay installed,
                // later ones are skipped, and the package is not recorded as installed.
                if (result == Installer.ErrorInstallUserExit)
                {
                    cancelled = true;
                    return;
                }

                // Any other non-success code throws, and the package is not recorded as installed.
                if (result != Installer.ErrorSuccess)
                {
                    throw new InvalidOperationException("Windows Installer failed with " + result + " for " + path);
                }
            }

            // Reached only when every file returned success.
            new DeliveryPackageDataAccessor(persistentStoreDirectory).SetInstalled(UniqueId);
        }
    }
}
