using System.Resources;

namespace DalviVio.My.Globalization
{
    /// <summary>
    /// The resources of the globalization classes (Resource.resx): TimeZones holds the XML of the
    /// time zones.
    /// </summary>
    internal class Resource
    {
        private static ResourceManager resourceManager;

        internal static ResourceManager ResourceManager
        {
            get { return resourceManager ?? (resourceManager = new ResourceManager(typeof(Resource))); }
        }
    }
}
