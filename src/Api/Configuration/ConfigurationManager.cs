/*
 * Hands out settings objects that are read fresh from disk on every call. The component lookup
 * loads the application's settings and returns the first entry whose ComponentId matches.
 * Otherwise it returns a new, unsaved entry with that id and no setting of its own, so a missing
 * component yields defaults rather than null.
 */
namespace Intuit.Spc.Esd.WinClient.Api.Configuration
{
    /// <summary>
    /// The settings of the registered applications and their components
    /// </summary>
    public static class ConfigurationManager
    {
        public static ApplicationSettings GetSettings(string applicationId)
        {
            return new ApplicationSettings(applicationId);
        }

        public static ComponentSettings GetSettings(string applicationId, string componentId)
        {
            foreach (ComponentSettings settings in GetSettings(applicationId).Components)
            {
                if (settings.ComponentId == componentId)
                {
                    return settings;
                }
            }

            ComponentSettings defaults = new ComponentSettings();
            defaults.ComponentId = componentId;
            return defaults;
        }
    }
}
