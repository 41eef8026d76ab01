/*
 * Builds a new SAMLSettings object on each call from the enabled flag and application id in the
 * global system settings.
 */
using Syncfusion.Server.Base.DataClasses;

namespace Syncfusion.Server.Base
{
    public class SystemManagement
    {
        public SAMLSettings GetSAMLSettings()
        {
            var settings = GlobalAppSettings.SystemSettings;
            return new SAMLSettings { IsEnabled = settings.SAMLEnabled, ApplicationId = settings.SAMLApplicationId };
        }
    }
}
