/*
 * How important an update package is, from optional to critical.
 */
namespace Intuit.Spc.Esd.WinClient.Api.Content
{
    public enum UpdateImportance
    {
        Optional,
        Recommended,
        Critical
    }
}
