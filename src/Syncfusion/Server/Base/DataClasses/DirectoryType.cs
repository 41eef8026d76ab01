/*
 * Where a user account comes from; values are explicit and start at 1.
 */
namespace Syncfusion.Server.Base.DataClasses
{
    public enum DirectoryType
    {
        Local = 1,
        AzureAD = 2,
        WindowsAD = 3,
        OpenIdConnect = 4,
        OAuth = 5
    }
}
