/*
 * Opens an arbitrary web.config file on disk as a Configuration object. It maps the file's folder,
 * as application root, to the virtual path "/" and uses the file's own name as the config file
 * name.
 */
using System.Configuration;
using System.IO;
using System.Web.Configuration;
using System.Web.Hosting;

namespace DalviVio.My.Configuration
{
    public class Configuration
    {
        public static System.Configuration.Configuration GetWebConfiguration(string webConfigFilePath)
        {
            if (!File.Exists(webConfigFilePath))
            {
                throw new ConfigurationErrorsException("The web configuration file path does not exist.");
            }

            var fileInfo = new FileInfo(webConfigFilePath);
            var virtualDirectoryMapping = new VirtualDirectoryMapping(fileInfo.DirectoryName, true, fileInfo.Name);
            var webConfigFileMap = new WebConfigurationFileMap();
            webConfigFileMap.VirtualDirectories.Add("/", virtualDirectoryMapping);

            // Inside an ASP.NET host the current site name is passed as well; outside one, only
            // the map and the path are used.
            return !HostingEnvironment.IsHosted
                ? WebConfigurationManager.OpenMappedWebConfiguration(webConfigFileMap, "/")
                : WebConfigurationManager.OpenMappedWebConfiguration(webConfigFileMap, "/", HostingEnvironment.SiteName);
        }
    }
}
