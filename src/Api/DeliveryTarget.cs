namespace Intuit.Spc.Esd.WinClient.Api
{
    /// <summary>
    /// An application or a component that update packages are delivered to
    /// </summary>
    public abstract class DeliveryTarget
    {
        // The id that packages name as their target
        internal abstract string TargetId { get; }
    }
}
