/*
 * Release stage of an update package: release or beta.
 */
namespace Intuit.Spc.Esd.WinClient.Api.Content
{
    public enum PublishingPhase
    {
        Release,
        Beta
    }
}
