/*
 * Data contracts for reading Azure AD Graph JSON: a directory user whose property names match the
 * JSON keys, and a page of users with its link to the next page. AdResponse is the result wrapper
 * that SecurityFunctions returns: Status, a Data payload or error text, and a Message.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Syncfusion.Server.Base.ActiveDirectory
{
    /// <summary>A directory user as the Graph API's JSON names it.</summary>
    [DataContract]
    public class AzureADUser
    {
        /// <summary>
        /// Maps the JSON key "objectId" to UserId.
        /// </summary>
        [DataMember(Name = "objectId")]
        public Guid UserId { get; set; }

        /// <summary>
        /// A DataMember with no Name uses the property name as the JSON key, which is why these
        /// properties keep the lowercase names.
        /// </summary>
        [DataMember]
        public string displayName { get; set; }

        [DataMember]
        public string givenName { get; set; }

        [DataMember]
        public string surname { get; set; }

        [DataMember]
        public string userPrincipalName { get; set; }

        [DataMember]
        public string mail { get; set; }
    }

    /// <summary>A page of Graph users.</summary>
    [DataContract]
    public class AzureADUserResult
    {
        [DataMember(Name = "value")]
        public List<AzureADUser> User { get; set; }

        /// <summary>
        /// Maps the "odata.nextLink" key, the link to the next page of users.
        /// </summary>
        [DataMember(Name = "odata.nextLink")]
        public string ODataNextLink { get; set; }
    }

    public class AdResponse
    {
        public bool Status { get; set; }

        public object Data { get; set; }

        public string Message { get; set; }
    }

    public class ActiveDirectoryGroupImportStatus
    {
    }
}
