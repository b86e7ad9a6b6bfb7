/*
 * Lists the override modes; OverrideManager acts only on Manual.
 */
namespace Intuit.Spc.Esd.WinClient.Application
{
	public enum OverrideMode
	{
		None,
		/// <summary>
		/// Enables start-file polling and writing the finish-file result.
		/// </summary>
		Manual,
		Timing
	}
}
