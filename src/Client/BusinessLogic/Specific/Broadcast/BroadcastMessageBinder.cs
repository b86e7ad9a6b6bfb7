using System;
using System.Runtime.Serialization;

namespace Intuit.Spc.Esd.Client.BusinessLogic.Specific.Broadcast
{
    /// <summary>
    /// Lets the broadcast server read the broadcast messages (and their DateTime? members) and no other type
    /// </summary>
    public class BroadcastMessageBinder : SerializationBinder
    {
        /// <summary>
        /// Only types in BroadcastMessage's assembly that derive from it, plus DateTime?, are
        /// returned. Any other name throws SerializationException, which the receive loop catches
        /// and logs.
        /// </summary>
        public override Type BindToType(string assemblyName, string typeName)
        {
            Type type = typeof(BroadcastMessage).Assembly.GetType(typeName);
            if (type != null && typeof(BroadcastMessage).IsAssignableFrom(type))
            {
                return type;
            }

            if (typeName == typeof(DateTime?).FullName)
            {
                return typeof(DateTime?);
            }

            throw new SerializationException(typeName + " is not a broadcast message");
        }
    }
}
