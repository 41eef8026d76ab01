/*
 * Round-trips a user's language setting through XML text. One shared XmlSerializer built for
 * LanguageSettings turns an instance into a string and parses such a string back; UserPreference
 * only wraps the settings object.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace Syncfusion.Server.Base.DataClasses
{
    public class UserPreference
    {
        public LanguageSettings LanguageSettings { get; set; }
    }

    [Serializable]
    public class LanguageSettings
    {
        public string Language { get; set; }

        public DateTime ModifiedDate { get; set; }
    }

    public static class LanguageSettingSerializer
    {
        /// <summary>
        /// Built once and reused by both methods, so the serializer for this type is constructed
        /// only on first use of the class.
        /// </summary>
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(LanguageSettings));

        public static string LanguageSettingsXmlSerializer(LanguageSettings settings)
        {
            using (var writer = new StringWriter())
            {
                Serializer.Serialize(writer, settings);
                return writer.ToString();
            }
        }

        internal static LanguageSettings LanguageSettingsXmlDeserializer(string xml)
        {
            using (var reader = new StringReader(xml))
            {
                // Throws InvalidOperationException for malformed XML or a different root element,
                // and ArgumentNullException for null xml, which StringReader rejects.
                return (LanguageSettings)Serializer.Deserialize(reader);
            }
        }
    }
}
