/*
 * Turns stored XML into NotificationSettings, returning null rather than throwing when the text is
 * blank or does not fit the type.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace Syncfusion.Server.Base.DataClasses
{
    [Serializable]
    public class NotificationSettings
    {
    }

    public static class NotificationSerializer
    {
        public static NotificationSettings NotificationXmlDeserializer(string xml)
        {
            if (string.IsNullOrWhiteSpace(xml))
            {
                return null;
            }

            // XmlSerializer.Deserialize wraps parse errors in InvalidOperationException, so
            // malformed XML or a wrong root element comes back as null. Other exception types
            // still propagate.
            try
            {
                using (var reader = new StringReader(xml))
                {
                    return (NotificationSettings)new XmlSerializer(typeof(NotificationSettings)).Deserialize(reader);
                }
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }
    }
}
