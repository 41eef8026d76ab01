/*
 * Reads a base URL and, when asked, a SQL connection string from an XML configuration file into
 * SystemSettings. A missing file gives null. A missing element gives a null value, because the
 * string cast of an absent XElement is null. SqlConfiguration stays null unless
 * withSqlConfiguration is true.
 */
using System.IO;
using System.Xml.Linq;
using Syncfusion.Server.Base.DataClasses;

namespace Syncfusion.Server.Base
{
    /// <summary>Reads the configuration file: &lt;Configuration&gt;&lt;SqlConfiguration&gt;&lt;ConnectionString/&gt;&lt;/SqlConfiguration&gt;&lt;BaseUrl/&gt;&lt;/Configuration&gt;.</summary>
    public class SystemSettingsSerializer
    {
        public SystemSettings Deserialize(string path, bool withSqlConfiguration)
        {
            if (!File.Exists(path))
            {
                return null;
            }

            var root = XDocument.Load(path).Root;
            return new SystemSettings
            {
                BaseUrl = (string)root.Element("BaseUrl"),
                SqlConfiguration = withSqlConfiguration ? new SqlConfiguration { ConnectionString = (string)root.Element("SqlConfiguration")?.Element("ConnectionString") } : null
            };
        }
    }
}
