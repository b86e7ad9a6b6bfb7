/*
 * Wraps a failure to change firewall settings, keeping the original cause as the inner exception.
 */
using System;

namespace Intuit.Spc.Esd.WinClient.Api.Exceptions
{
    public class FailedToUpdateFirewallSettingsException : Exception
    {
        public FailedToUpdateFirewallSettingsException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
