using System;
using System.IO;
using System.Xml.Serialization;

namespace Intuit.Spc.Esd.Client.Common
{
    /// <summary>
    /// Reads and writes the XmlSerializer files of the client's stores
    /// </summary>
    public static class XmlStore
    {
        // Held around each read, write, and read-modify-write of a store file
        public static readonly object SyncRoot = new object();

        // A new T when the file does not exist
        public static T Load<T>(string path)
        {
            lock (SyncRoot)
            {
                if (!File.Exists(path))
                {
                    return (T)Activator.CreateInstance(typeof(T), true);
                }

                using (FileStream stream = File.OpenRead(path))
                {
                    return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
                }
            }
        }

        public static void Save<T>(string path, T value)
        {
            lock (SyncRoot)
            {
                using (FileStream stream = File.Create(path))
                {
                    new XmlSerializer(typeof(T)).Serialize(stream, value);
                }
            }
        }
    }
}
