namespace Intuit.Spc.Esd.WinClient.Api.Configuration
{
    public class ComponentSettings
    {
        public string ComponentId { get; set; }

        // null: the application's setting applies
        public AutomaticUpdateSetting? AutoUpdateSetting { get; set; }
    }
}
