namespace Intuit.Spc.Esd.WinClient.Api
{
    /// <summary>
    /// A component of an application, as kept with the application
    /// </summary>
    public class ComponentDescriptor : DeliveryTarget
    {
        public string ComponentId { get; set; }

        public bool Enabled { get; set; }

        internal override string TargetId
        {
            get { return ComponentId; }
        }

        public string GetComponentId()
        {
            return ComponentId;
        }

        public bool GetEnabled()
        {
            return Enabled;
        }
    }
}
