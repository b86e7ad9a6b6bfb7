using System.Collections.Generic;
using Intuit.Spc.Esd.WinClient.Api.Internal.Content;

namespace Intuit.Spc.Esd.Client.BusinessLogic.Specific
{
    /// <summary>
    /// Files that go into one folder, relative to a persistent store
    /// </summary>
    public class FileGroup
    {
        public FileGroup(string directory, List<ContentFile> files)
        {
            Directory = directory;
            Files = files;
        }

        public string Directory { get; private set; }

        public List<ContentFile> Files { get; private set; }
    }
}
