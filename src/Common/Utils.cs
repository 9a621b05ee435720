/*
 * Shared helpers for reading the service's embedded strings, building a major.minor version label
 * and reading XML-serialized generic lists.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Xml.Serialization;

namespace Telrino.Common.Utilities
{
    public static class Utils
    {
        /// <summary>
        /// The service's embedded strings (Strings.resx).
        /// </summary>
        public static ResourceManager GetResourceManager()
        {
            return new ResourceManager("Telrino.OnTime.Services.Strings", typeof(Utils).Assembly);
        }

        public static string GetAssemblyVersionMajMin(Assembly assembly)
        {
            var version = assembly.GetName().Version;
            return version.Major + "." + version.Minor;
        }

        public static List<T> DeserializeGenericList<T>(string xml)
        {
            using (var reader = new StringReader(xml))
            {
                // XmlSerializer expects the default root element for a list, such as
                // ArrayOfFieldChangeAlertDetails for List<FieldChangeAlertDetails>; malformed XML
                // throws InvalidOperationException.
                return (List<T>)new XmlSerializer(typeof(List<T>)).Deserialize(reader);
            }
        }
    }
}
