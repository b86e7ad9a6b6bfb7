/*
 * Reads the application saved in one persistent store through the base accessor and returns it as
 * an array.
 */
using Intuit.Spc.Esd.Client.DataAccess.Portable;

namespace Intuit.Spc.Esd.WinClient.Api.Internal.DataAccess
{
    /// <summary>
    /// The applications registered in a persistent store
    /// </summary>
    public class DeliveryTargetDataAccessor : DeliveryTargetBaseDataAccessor
    {
        public DeliveryTargetDataAccessor(string persistentStoreDirectory) : base(persistentStoreDirectory)
        {
        }

        /// <summary>
        /// Returns an empty array when LoadApplication(null) gives null, and a one-element array
        /// otherwise.
        /// </summary>
        public ApplicationDescriptor[] GetRegisteredApplications()
        {
            ApplicationDescriptor application = LoadApplication(null);
            return application == null ? new ApplicationDescriptor[0] : new ApplicationDescriptor[] { application };
        }
    }
}
