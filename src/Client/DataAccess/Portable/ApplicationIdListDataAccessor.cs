/*
 * Base for subclasses that each name their own XML file of application ids. Exists reads the list,
 * and Add appends to it under the store lock so concurrent appends in the process are kept.
 */
using System.Collections.Generic;
using System.IO;
using Intuit.Spc.Esd.Client.Common;
using Intuit.Spc.Esd.Client.Common.Utilities;

namespace Intuit.Spc.Esd.Client.DataAccess.Portable
{
    /// <summary>
    /// A list of application ids kept in a file of the data folder
    /// </summary>
    public abstract class ApplicationIdListDataAccessor
    {
        private readonly string mFile;

        protected ApplicationIdListDataAccessor(string fileName)
        {
            mFile = Path.Combine(ClientDirectoryUtilities.GetDataFileDirectory(), fileName);
        }

        public bool Exists(string applicationId)
        {
            // A missing file counts as an empty list, so this returns false.
            return XmlStore.Load<List<string>>(mFile).Contains(applicationId);
        }

        protected void Add(string applicationId)
        {
            lock (XmlStore.SyncRoot)
            {
                List<string> applicationIds = XmlStore.Load<List<string>>(mFile);
                // With no duplicate check, an id added twice is stored twice.
                applicationIds.Add(applicationId);
                XmlStore.Save(mFile, applicationIds);
            }
        }
    }
}
