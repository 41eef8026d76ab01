/*
 * Holds the file name of the server configuration XML.
 */
namespace Syncfusion.Server.Base.DataClasses
{
    public static class ServerSetup
    {
        public const string Configuration = "Configuration.xml";
    }
}
