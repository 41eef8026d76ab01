/*
 * Carries an Active Directory group import result: the imported group entity data together with a
 * list of import status records.
 */
namespace Syncfusion.Server.IdentityProvider.Models
{
    using Server.Base.DataClasses;
    using System.Collections.Generic;
    using Server.Base.ActiveDirectory;

    public class ActiveDirectoryGroupImportModelResponse
    {
        public EntityData<Groups> GroupData { get; set; }

        public List<ActiveDirectoryGroupImportStatus> ImportStatus { get; set; }
    }
}
