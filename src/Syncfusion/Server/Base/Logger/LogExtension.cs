/*
 * Writes log4net error and info entries, each prefixed with an optional source and the calling
 * method's name. The static constructor configures log4net once, before the first log call. It
 * uses the log4net config section when there is one and a basic console setup otherwise. Each call
 * then gets the logger named after the method's declaring type, or after LogExtension when there
 * is none.
 */
using System;
using System.Configuration;
using System.Reflection;
using log4net;
using log4net.Config;

namespace Syncfusion.Server.Base.Logger
{
    public static class LogExtension
    {
        static LogExtension()
        {
            if (ConfigurationManager.GetSection("log4net") != null)
            {
                XmlConfigurator.Configure();
            }
            else
            {
                BasicConfigurator.Configure();
            }
        }

        public static void LogError(string source, string message, Exception exception, MethodBase method, string details = null)
        {
            Log(method).Error(Format(source, message, method, details), exception);
        }

        public static void LogInfo(string source, string message, MethodBase method, string details = null)
        {
            Log(method).Info(Format(source, message, method, details));
        }

        private static ILog Log(MethodBase method) => LogManager.GetLogger(method?.DeclaringType ?? typeof(LogExtension));

        private static string Format(string source, string message, MethodBase method, string details)
        {
            // Example: source "Api", method Run, message "failed" and details "id 7" give "[Api]
            // Run: failed (id 7)". An empty source or empty details drops its part.
            return (string.IsNullOrEmpty(source) ? string.Empty : "[" + source + "] ") + method?.Name + ": " + message + (string.IsNullOrEmpty(details) ? string.Empty : " (" + details + ")");
        }
    }
}
