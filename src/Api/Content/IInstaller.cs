/*
 * Installs content, optionally showing a user interface owned by a window, and reports
 * cancellation.
 */
using System.Windows.Forms;

namespace Intuit.Spc.Esd.WinClient.Api.Content
{
    public interface IInstaller
    {
        bool HasEndUserLicenseAgreement { get; }

        void Install(bool showUserInterface, IWin32Window owner, out bool cancelled);
    }
}
