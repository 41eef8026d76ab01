/*
 * Lists locally stored Azure AD users and re-synchronizes a chosen subset against Azure AD. For
 * each selected user, the Azure record is fetched by its directory object id. Users with an
 * invalid, taken or repeated email are flagged, the rest are updated locally, and users the
 * directory no longer returns are deleted locally. The outcome is one HTML summary string and a
 * freshly reloaded user list, returned as the only entry of a dictionary keyed by that string.
 * Flags on skipped users are copied onto the reloaded list by UserId.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Syncfusion.Server.Base;
using Syncfusion.Server.Base.DataClasses;
using Syncfusion.Server.Base.Logger;
using Syncfusion.Server.Base.ActiveDirectory;

namespace Syncfusion.Server.UMS.Models
{

    public class AzureUserManagementModel
    {
        /// <summary>
        /// Used by SynchronizeSelectedAzureUsers both for the connection test and for each per-user
        /// lookup.
        /// </summary>
        private readonly ISecurityFunctions _securityFunctions = new SecurityFunctions(string.Empty);

        public static EntityData<ActiveDirectoryUserImport> GetAzureActiveDirectoryUserList()
        {
            try
            {
                DataTable dataTable = new UserManagement().GetAzureActiveDirectoryUserDetail();
                // Count is the row count, which equals the number of mapped users.
                int count = dataTable.Rows.Count;
                // Id and ActiveDirectoryUserId must parse as Guids, and IsActive may be stored as
                // bool text or as a number. For example, "True" maps to Active, while "0" fails
                // bool parsing, parses as 0 and maps to Inactive. Any value that parses as neither
                // throws, which empties the whole result through the catch.
                List<ActiveDirectoryUserImport> userList = dataTable.AsEnumerable().Select(row => new ActiveDirectoryUserImport
                {
                    UserId = Guid.Parse(row.Field<object>(GlobalAppSettings.DBColumns.DB_User.Id).ToString()),
                    FirstName = row.Field<string>(GlobalAppSettings.DBColumns.DB_User.FirstName),
                    LastName = row.Field<string>(GlobalAppSettings.DBColumns.DB_User.LastName),
                    FullName = row.Field<string>(GlobalAppSettings.DBColumns.DB_User.DisplayName),
                    EmailId = row.Field<string>(GlobalAppSettings.DBColumns.DB_User.Email),
                    Status = bool.TryParse(row.Field<object>(GlobalAppSettings.DBColumns.DB_User.IsActive).ToString(), out bool isActive) ? isActive ? UserStatus.Active : UserStatus.Inactive : int.Parse(row.Field<object>(GlobalAppSettings.DBColumns.DB_User.IsActive).ToString()) == 1 ? UserStatus.Active : UserStatus.Inactive,
                    ActiveDirectoryUserId = Guid.Parse(row.Field<object>("ActiveDirectoryUserId").ToString()),
                }).ToList();
                return new EntityData<ActiveDirectoryUserImport>
                {
                    Result = userList,
                    Count = count
                };
            }
            catch (Exception ex)
            {
                // After logging, the caller gets an empty list with Count 0, which looks the same
                // as having no Azure users.
                LogExtension.LogError(string.Empty, "Error in getting Azure AdUser.", ex, System.Reflection.MethodBase.GetCurrentMethod(), string.Empty);
                return new EntityData<ActiveDirectoryUserImport>
                {
                    Result = new List<ActiveDirectoryUserImport>(),
                    Count = 0
                };
            }
        }

        /// <summary>
        /// The usersList argument is reassigned to the reloaded list before returning, so the
        /// caller's list object is not what comes back.
        /// </summary>
        public Dictionary<string, List<ActiveDirectoryUserImport>> SynchronizeSelectedAzureUsers(List<ActiveDirectoryUserImport> usersList)
        {
            // Collects flagged users so their IsDuplicated and DisplayMessage can be copied onto
            // the reloaded list at the end.
            List<ActiveDirectoryUserImport> duplicateUsers = new List<ActiveDirectoryUserImport>();
            try
            {
                // Each counter becomes one line of the summary message, and only when it is
                // nonzero.
                int updatedAdUsersCount = 0;
                int notExistedInAd = 0;
                int duplicateUsersCount = 0;
                int invalidUsers = 0;
                List<User> localUsers = new UserManagement().GetAllActiveInactiveUsers();

                AzureADDetail azureADDetail = new UserManagement().GetAzureADDetails();
                string message = string.Empty;
                Boolean status = true;

                // If no Azure AD details are stored or the connection test fails, no user is
                // touched and the summary becomes only the unreachable message.
                if (azureADDetail != null && _securityFunctions.TestAzureConnection(azureADDetail.TenantName, azureADDetail.ClientId, azureADDetail.ClientKey, AzureADDetail.Resource, AzureADDetail.AuthenticationEndpoint, AzureADDetail.APIVersion).Status)
                {
                    // Holds every Azure record seen so far in this run, so two selected users
                    // returning the same email are caught.
                    List<Users> adUsersDetails = new List<Users>();
                    foreach (var user in usersList)
                    {
                        Guid adObjectId = user.ActiveDirectoryUserId;

                        AdResponse response = _securityFunctions.FindSpecificAzureUserDetailByGuid(adObjectId, azureADDetail.TenantName, azureADDetail.ClientId, azureADDetail.ClientKey, AzureADDetail.Resource, AzureADDetail.AuthenticationEndpoint, AzureADDetail.APIVersion);

                        if (response.Status)
                        {
                            Users adUserDetails = response.Data as Users;
                            // A successful response with an empty UserId is treated as a user no
                            // longer in the directory and is deleted locally.
                            if (adUserDetails.UserId != Guid.Empty)
                            {
                                // The email is free to use when no local user has it, or the
                                // only match is this same user. A blank email also counts as free.
                                var isEmailAvailable = (!string.IsNullOrWhiteSpace(adUserDetails.EmailId)) ? (localUsers.Find(s => s.Email?.ToLower() == adUserDetails.EmailId.ToLower()) == null) || (localUsers.Find(s => s.Email?.ToLower() == adUserDetails.EmailId.ToLower() && s.UserId == user.UserId) != null) : true;
                                // A blank email is never invalid. Any email containing a space, or
                                // rejected by IsValidEmail, is invalid.
                                bool invalidEmail = (!string.IsNullOrWhiteSpace(adUserDetails.EmailId) && (((adUserDetails.EmailId.Contains(" ") || !new UserManagement().IsValidEmail(adUserDetails.EmailId)))));
                                bool duplicateUserExists = (!string.IsNullOrWhiteSpace(adUserDetails.EmailId) && (adUsersDetails.Find(s => s.EmailId?.ToLower() == adUserDetails.EmailId.ToLower())) != null);
                                if (invalidEmail || !isEmailAvailable || duplicateUserExists)
                                {
                                    string errorMessage = string.Empty;
                                    // One user can raise both counters, e.g. an invalid email that
                                    // is also taken. The user then counts once as invalid and once
                                    // as duplicate, but gets only the invalid message below.
                                    if (invalidEmail)
                                    {
                                        invalidUsers = invalidUsers + 1;
                                    }
                                    if ((!isEmailAvailable || duplicateUserExists))
                                    {
                                        duplicateUsersCount = duplicateUsersCount + 1;
                                    }

                                    // Only the first matching reason is stored, in this order:
                                    // invalid, already taken locally, repeated in this list.
                                    if (invalidEmail)
                                    {
                                        errorMessage = errorMessage + "Email address is invalid." + "<br/>";
                                    }
                                    else if (!isEmailAvailable)
                                    {
                                        errorMessage = errorMessage + "Email address already exists." + "<br />";
                                    }
                                    else if (duplicateUserExists)
                                    {
                                        errorMessage = errorMessage + "Email address already exists in the list.";
                                    }

                                    user.IsDuplicated = true;
                                    user.DisplayMessage = errorMessage;
                                    duplicateUsers.Add(user);

                                }
                                else if (UserManagement.SynchronizeAzureADUser(adUserDetails, user.UserId))
                                {
                                    // Counts only when SynchronizeAzureADUser returns true; a
                                    // false result leaves the user neither flagged nor counted.
                                    updatedAdUsersCount++;
                                }
                                // Flagged records are added too, so a later user with the same
                                // email is still reported as repeated in the list.
                                adUsersDetails.Add(adUserDetails);
                            }
                            else
                            {
                                notExistedInAd = notExistedInAd + 1;
                                new UserManagement().DeleteUser(user.UserId);
                            }
                        }
                        else if (response.Data == null)
                        {
                            // A failed response with no data is handled like a missing user and
                            // deleted locally.
                            notExistedInAd = notExistedInAd + 1;
                            new UserManagement().DeleteUser(user.UserId);
                        }
                        else
                        {
                            // A failed response carrying data stops the loop: earlier updates and
                            // deletions stay, counts are dropped, and the response message becomes
                            // the dictionary key.
                            usersList = GetAzureActiveDirectoryUserList().Result.ToList();
                            return new Dictionary<string, List<ActiveDirectoryUserImport>>
                            {
                                { response.Message, usersList }
                            };
                        }
                    }
                }
                else
                {
                    message = "The destination URL is not reachable.";
                    status = false;
                }


                if (updatedAdUsersCount > 0)
                    message = message + "<li>" + updatedAdUsersCount + " user(s) details are modified.</li>";

                if (notExistedInAd > 0)
                    message = message + "<li>" + notExistedInAd + " user(s) are deleted.</li>";

                if (duplicateUsersCount > 0)
                    message = message + "<li>" + duplicateUsersCount + " duplicate user(s) exists. <br />(Username or Email address already exists.)</li>";

                if (invalidUsers > 0)
                    message = message + "<li>" + invalidUsers + " invalid user(s) exists.<br />(Username or Email address is invalid.)</li>";

                if (status)
                {
                    // The green banner is added only when the connection succeeded; otherwise the
                    // unreachable text is returned unwrapped.
                    message = @"<div style ='text-align:left;margin-left:37px;color:green'>Synchronizing users with azure active directory has been successful.</div><ul class='list-area'>" + message + "</ul>";
                }

                // Reloaded so deleted users disappear and updated details show.
                usersList = GetAzureActiveDirectoryUserList().Result.ToList();
                if (duplicateUsers.Count > 0)
                {
                    // Flags are matched by UserId; users that were not flagged keep the defaults
                    // from the reload.
                    usersList.ForEach(s =>
                    {
                        var duplicate = duplicateUsers.FirstOrDefault(t => t.UserId == s.UserId);
                        if (duplicate == null)
                        {
                            return;
                        }

                        s.IsDuplicated = duplicate.IsDuplicated;
                        s.DisplayMessage = duplicate.DisplayMessage;
                    });
                    // The note is appended after the closing list tag when any user was flagged.
                    message = message + "Please click OK to check the list behind regarding the invalid or duplicate users.";
                }
                return new Dictionary<string, List<ActiveDirectoryUserImport>>
                {
                    { message, usersList }
                };
            }
            catch (Exception ex)
            {
                // The returned list is whatever usersList holds at the time of failure: the
                // caller's input, or the reloaded list if the failure came later.
                LogExtension.LogError(string.Empty, "Error while getting Active Directory entry.", ex, System.Reflection.MethodBase.GetCurrentMethod(), " Status - " + false.ToString());
                return new Dictionary<string, List<ActiveDirectoryUserImport>>
                {
                    { "Synchronizing users with Active Directory has been failed.", usersList }
                };
            }
        }
    }
}
