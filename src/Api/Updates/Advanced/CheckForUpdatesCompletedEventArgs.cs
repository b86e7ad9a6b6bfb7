/*
 * Completion data for an update check: an error or a cancellation, with no user state.
 */
using System;
using System.ComponentModel;

namespace Intuit.Spc.Esd.WinClient.Api.Updates.Advanced
{
    public class CheckForUpdatesCompletedEventArgs : AsyncCompletedEventArgs
    {
        public CheckForUpdatesCompletedEventArgs(Exception error, bool cancelled) : base(error, cancelled, null)
        {
        }
    }
}
