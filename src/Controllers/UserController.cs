/*
 * Serves the signed-in user's account pages and JSON endpoints: avatar retrieval and changes,
 * password, profile and language updates, export download, and account-closure requests. Most
 * actions read the caller's identity from the ServerPrincipal on HttpContext.User and delegate
 * storage to UserManagement, notification and audit calls to UserManagementModel, and avatar or
 * token work to UserModel. Update endpoints catch their exceptions and answer with a JSON object
 * carrying success and status flags instead of an error page. When a caller supplies a return URL
 * that passes IsAllowedReturnUrl, some updates also hand back a freshly generated token for that
 * destination.
 */
#pragma warning disable CS1591 // To disable missing XML document comment warning.
using Syncfusion.Server.Base;
using Syncfusion.Server.Base.DataClasses;
using Syncfusion.Server.Base.DataClasses.CryptoService.Keys;
using Syncfusion.Server.Base.Encryption;
using Syncfusion.Server.Base.Helpers;
using Syncfusion.Server.Base.Logger;
using Syncfusion.Server.Base.Resources.Storage;
using Syncfusion.Server.IdentityProvider.Models;
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Web;
using System.Web.Mvc;
using System.Web.Script.Serialization;
using i18n;
using System.Linq;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;

namespace Syncfusion.Server.IdentityProvider.Controllers
{
    /// <summary>
    /// Every action requires an authenticated user unless it opts out with AllowAnonymous, as
    /// Avatar does.
    /// </summary>
    [Authorize]
    public class UserController : BaseController
    {
        /// <summary>
        /// Shared serializer used to turn the user record into the JSON string handed to the
        /// profile view.
        /// </summary>
        readonly JavaScriptSerializer _javascriptserializer = new();
        readonly UserManagement _userManagement = new();
        readonly UserManagementModel _userManagementModel = new();
        readonly UserModel _userProfile = new();
        /// <summary>
        /// Built from fixed key and IV byte arrays; UpdatePassword uses it to wrap the already
        /// encrypted new password before it is sent to ChangePassword.
        /// </summary>
        readonly TokenCryptography _tokenCryptography = new(TokenCryptoServiceKeys.KeyBytes, TokenCryptoServiceKeys.InitVectorBytes);

        #region Controller Action Methods
        /// <summary>
        /// Anonymous so avatar images can be loaded without signing in. The id and size come from
        /// the parameters or, failing those, from the "id" and "imageSize" request values; size
        /// defaults to 64.
        /// </summary>
        [AllowAnonymous]
        public ActionResult Avatar(Guid? id = null, double? imagesize = null)
        {
            // Only one of these is filled: avatarImageUrl for local storage, content for Azure
            // Blob storage.
            var avatarImageUrl = string.Empty;
            byte[] content = new byte[0];
            try
            {
                User user = new();
                var imgSize = 64.0d;
                // Without an id there is no user to look up, so the shared default picture is
                // returned straight away.
                if (!string.IsNullOrEmpty(Request["id"]) || id.HasValue)
                {
                    // A malformed id or imageSize value throws here and ends in the catch below,
                    // which returns the default avatar.
                    id = id ?? Guid.Parse(Request["id"]);
                    // Example: id supplied, imageSize absent, so imgSize stays 64 and is written
                    // as "64" into the storage path.
                    imgSize = imagesize ?? (Request["imageSize"] != null ? Convert.ToDouble(Request["imageSize"]) : 64);
                    user = _userManagement.FindUserByUserId((Guid)id);
                }
                else
                    return GetDefaultAvatar();

                // Users who never uploaded a picture have no file name, so the default picture is
                // served.
                if (string.IsNullOrWhiteSpace(user.Picture))
                    return GetDefaultAvatar();

                if (Syncfusion.Server.Base.GlobalAppSettings.SystemSettings.StorageType == StorageType.AzureBlob)
                {
                    AzureBlobStorage azureblob = new(Syncfusion.Server.Base.GlobalAppSettings.AzureBlob.ConnectionString, Syncfusion.Server.Base.GlobalAppSettings.AzureBlob.AzureBlobStorageContainerName);
                    // Blob key is storage mode, then the profilepictures folder, user id, size and
                    // file name, separated by backslashes.
                    string fileload = $"{GlobalAppSettings.GetStorageMode()}\\Content\\images\\profilepictures\\{user.UserId}\\{imgSize}\\{user.Picture}";
                    content = (byte[])azureblob.DownloadToByteArray(fileload).Value;
                }
                else
                {
                    // Local file path with the same user id, size and file name layout as the blob
                    // key.
                    avatarImageUrl = GlobalAppSettings.GetProfilePicturesPath() + user.UserId + "\\" + imgSize + "\\" + user.Picture;
                }

                // The storage type is checked again to choose between streaming downloaded bytes
                // and serving a file path.
                if (Syncfusion.Server.Base.GlobalAppSettings.SystemSettings.StorageType == StorageType.AzureBlob)
                {
                    return File(content, "image/png");
                }
                else
                {
                    return File(avatarImageUrl, "image/png");
                }
            }
            catch
            {
                return GetDefaultAvatar();
            }
        }

        /// <summary>
        /// Removes a user's avatar; the target user id comes from the "id" request value, not from
        /// the signed-in identity.
        /// </summary>
        public JsonResult DeleteAvatar()
        {
            try
            {

                User user = _userManagement.FindUserByUserId(Guid.Parse(Request["id"].ToString()));
                // The caller may act on their own picture, or on another user's only if
                // GlobalAppSettings reports them as an administrator.
                if ((HttpContext.User as ServerPrincipal).UserId != user.UserId && !new GlobalAppSettings().IsAdmin((HttpContext.User as ServerPrincipal).UserId))
                {
                    throw new UnauthorizedAccessException("Only an administrator can delete another user's picture.");
                }
                // The notification differs by actor: a self-change uses the user variant, an admin
                // change also passes the admin's session display name.
                if ((HttpContext.User as ServerPrincipal).UserId == user.UserId)
                {
                    _userManagementModel.UpdateProfilePictureByUser(ControllerContext, user.UserId, user.Email, user.FirstName + " " + user.LastName);
                }
                else
                {
                    _userManagementModel.UpdateProfilePictureByAdmin(ControllerContext, user.UserId, user.Email, user.FirstName + " " + user.LastName, Convert.ToString(HttpContext.Session["displayname"]));
                }
                // The notification call above runs before the delete, and the delete's boolean
                // result becomes the success flag.
                return Json(new { success = _userProfile.DeleteAvatar(user.UserId) });

            }
            catch (Exception ex)
            {
                // An unauthorized caller, an unknown id or a failed lookup all end here and report
                // success false.
                LogExtension.LogError(string.Empty, "Error in getting user detail.", ex, MethodBase.GetCurrentMethod(), "");
                return Json(new { success = false });
            }

        }

        /// <summary>
        /// Shows the change-password page with the caller's details and an optional return_url from
        /// the query string, empty when absent.
        /// </summary>
        public ActionResult EditPassword()
        {
            ViewBag.ReturnUrl = Request.QueryString["return_url"] ?? string.Empty;
            ViewBag.ProfileDetail = _userProfile.SpecificUserDetails((HttpContext.User as ServerPrincipal).UserId);
            return View();
        }


        /// <summary>
        /// Serves the bundled default picture from the application's base directory; used by Avatar
        /// whenever no user image can be returned.
        /// </summary>
        public ActionResult GetDefaultAvatar()
        {
            return File(AppDomain.CurrentDomain.BaseDirectory + "//content//images//common//profilepictures//default.png", "image/png");
        }

        /// <summary>
        /// Returns the avatar images UserModel finds for the given user name, wrapped in a Data
        /// property.
        /// </summary>
        public JsonResult ImageCollection(string userName)
        {
            var imageCollection = UserModel.GetAllImagesOfParticularUser(userName);
            return Json(new { Data = imageCollection });
        }

        /// <summary>
        /// Builds the profile view model: user record, notification settings, edit flags, Azure AD
        /// status and language choices.
        /// </summary>
        public ActionResult Profilepage()
        {
            try
            {
                var userDetails = _userManagement.FindUserByUserId((HttpContext.User as ServerPrincipal).UserId);
                var notificationSettings = _userManagementModel.GetUserNotificationSettings((HttpContext.User as ServerPrincipal).UserId);
                // These hold the IndexOf position of the route in the lower-cased URL, so -1 means
                // the page was not opened on that route.
                ViewBag.EditProfile = HttpContext.Request.Url.ToString().ToLower().IndexOf("/profile/edit");
                ViewBag.EditNotification = HttpContext.Request.Url.ToString().ToLower().IndexOf("/profile/notification-settings");
                ViewBag.IsAdUser = _userManagement.IsAzureADUser((HttpContext.User as ServerPrincipal).UserId);
                ViewBag.UserDetail = userDetails;
                ViewBag.ProfileDetail = _javascriptserializer.Serialize(userDetails);
                ViewBag.LoggedUser = _userManagement.GetUserName((HttpContext.User as ServerPrincipal).UserId);
                // Stored language preference of the caller, or null when none has been saved.
                UserPreference userPreferenceDetails = _userManagement.GetUserPreferenceLanguageSettings((System.Web.HttpContext.Current.User as ServerPrincipal).UserId);
                ConcurrentDictionary<string, LanguageTag> languageList = i18n.LanguageHelpers.GetAppLanguages();
                // The stored language is matched against the application's language tags ignoring
                // case; no preference gives an empty list.
                List<KeyValuePair<string, LanguageTag>> userPreferenceLanguageDetail = userPreferenceDetails != null ? languageList.Where(a => string.Equals(a.Value.ToString(), userPreferenceDetails.LanguageSettings.Language.ToString(), StringComparison.CurrentCultureIgnoreCase)).ToList()
                                                                                      : new List<KeyValuePair<string, LanguageTag>>();
                // Fallback order: the user's matching tag, then the system setting language, then
                // the i18n default language.
                string defaultLanguageTag = !string.IsNullOrWhiteSpace(Syncfusion.Server.Base.GlobalAppSettings.SystemSettings.Language) ? Syncfusion.Server.Base.GlobalAppSettings.SystemSettings.Language : i18n.LocalizedApplication.Current.DefaultLanguage;
                ViewBag.UserPreferenceLanguage = userPreferenceLanguageDetail.Count == 0 ? defaultLanguageTag : userPreferenceLanguageDetail.FirstOrDefault().Key;
                // Dropdown entries are sorted by native name, and the entry whose key equals the
                // chosen language is preselected.
                ViewBag.languageList = languageList.Select(s => new SelectListItem
                {
                    Text = s.Value.NativeNameTitleCase,
                    Value = s.Key,
                    Selected = string.Equals(s.Key, ViewBag.UserPreferenceLanguage, StringComparison.CurrentCultureIgnoreCase)
                }).OrderBy(l => l.Text).ToList();
                // The return URL is passed to the view only when the query string carries one.
                if (Request.QueryString["return_url"] != null)
                    ViewBag.ReturnUrl = Request.QueryString["return_url"];
                return View("Profile", notificationSettings);
            }
            catch (Exception ex)
            {
                LogExtension.LogError(string.Empty, "Error in getting user detail.", ex, MethodBase.GetCurrentMethod(), "");
                // Any failure while loading profile data renders the generic 500 error view.
                return View("../Error/HttpError500");
            }
        }

        /// <summary>
        /// Resolves the user by email, formats the current UTC time in that user's time zone, and
        /// lets UserModel produce the picture for the given path.
        /// </summary>
        public JsonResult TransferImage(string path, string email)
        {
            try
            {
                Guid userId = _userManagement.GetUserId(email);
                string timezone = GlobalAppSettings.GetFormattedTimeZone(DateTime.UtcNow, userId);
                string picture = UserModel.DefaultAvatarTransfer(path, email);
                return Json(new
                {
                    picture = picture,
                    timezone = timezone
                });
            }
            catch (Exception ex)
            {
                LogExtension.LogError(string.Empty, "Error in getting user detail.", ex, MethodBase.GetCurrentMethod(), "");
                // On failure both values come back as empty strings so the client always receives
                // the same two fields.
                return Json(new { picture = string.Empty, timezone = string.Empty });
            }

        }

        /// <summary>
        /// Changes the caller's password after checking the old one; the user id always comes from
        /// the signed-in principal, never from the request.
        /// </summary>
        public JsonResult UpdatePassword()
        {
            try
            {
                // Keeps returnurl only when it is present and its normalized form differs from the
                // current request's scheme and authority; otherwise it is empty. A malformed value
                // throws and ends in the catch.
                var returnUrl = !string.IsNullOrWhiteSpace(HttpContext.Request["returnurl"]) ? new Uri(HttpContext.Request["returnurl"]).ToString() != new Uri(Request.Url.AbsoluteUri).GetLeftPart(UriPartial.Authority) ? new Uri(HttpContext.Request["returnurl"]).ToString() : string.Empty : string.Empty;
                User user = _userManagement.GetUserByUserId((HttpContext.User as ServerPrincipal).UserId);
                var oldPassword = HttpContext.Request["oldPassword"];
                var newPassword = HttpContext.Request["newPassword"];
                // The submitted old password is checked against the stored hash; a mismatch
                // returns status "password" rather than "error".
                if (PasswordHash.ValidatePassword(oldPassword, _userManagement.GetUserPassword((HttpContext.User as ServerPrincipal).UserId)))
                {
                    var Ipaddress = Request.UserHostAddress;
                    // The new password is wrapped in double quotes, encrypted and Base64-encoded,
                    // then encrypted again as a token with the client address and Base64-encoded
                    // once more as UTF-8 before ChangePassword receives it.
                    newPassword = Convert.ToBase64String(Cryptography.Encryption("\"" + newPassword + "\""));
                    var tokenString = _tokenCryptography.Encrypt(newPassword, Ipaddress);
                    var success = ((ApiData)_userManagementModel.ChangePassword(Convert.ToBase64String(Encoding.UTF8.GetBytes(tokenString)), (HttpContext.User as ServerPrincipal).UserId).Data).Success;
                    // A failed store returns early, so the password-changed notification below is
                    // sent only after a successful change.
                    if (!success)
                    {
                        return Json(new { Data = new { success = false, status = "error", message = "Password update has failed." } });
                    }
                    _userManagementModel.PasswordUpdateByUser(ControllerContext, (HttpContext.User as ServerPrincipal).UserId, user.Email, user.FirstName + " " + user.LastName);
                    // A token request flag and the return URL are sent back only when a return URL
                    // survived the checks above and IsAllowedReturnUrl accepts it.
                    if (success && !string.IsNullOrEmpty(returnUrl) && IsAllowedReturnUrl(returnUrl))
                    {
                        return Json(new
                        {
                            Data = new
                            {
                                GetToken = true,
                                status = "success",
                                Success = true,
                                Message = "Password has been updated successfully.",
                                returnURL = returnUrl
                            }
                        });
                    }
                    else
                    {
                        return Json(new
                        {
                            Data = new
                            {
                                success = true,
                                status = "success",
                                message = "Password has been updated successfully.",
                            }
                        });
                    }
                }
                else
                {
                    var message = new { success = false, status = "password", message = "Invalid password." };
                    return Json(new { Data = message });
                }
            }
            catch (Exception)
            {
                // Any exception, including a malformed return URL, reports the generic failure
                // message.
                var message = new { success = false, status = "error", message = "Password update has failed." };

                return Json(new { Data = message });
            }
        }

        /// <summary>
        /// Accepts POST only; the selection names the target user and the chosen picture.
        /// </summary>
        [AcceptVerbs(HttpVerbs.Post)]
        public JsonResult UpdateProfilePicture(ProfilePicture selection)
        {

            try
            {
                DateTime modifiedDate = DateTime.UtcNow;
                // Same rule as DeleteAvatar: only the owner or an administrator may change a
                // picture.
                if ((HttpContext.User as ServerPrincipal).UserId != selection.UserId && !new GlobalAppSettings().IsAdmin((HttpContext.User as ServerPrincipal).UserId))
                {
                    throw new UnauthorizedAccessException("Only an administrator can update another user's picture.");
                }
                User user = _userManagement.GetUserByUserId(selection.UserId);
                // The time zone string is formatted for the same UTC instant that
                // UpdateUserAvatarDetails records as the modified date.
                string currentTimeZone = GlobalAppSettings.GetFormattedTimeZone(modifiedDate, selection.UserId);
                // Returns the stored picture file name, which the client receives in the picture
                // field.
                string profilePictureFileName = UserModel.UpdateUserAvatarDetails(selection, modifiedDate);
                if ((HttpContext.User as ServerPrincipal).UserId == selection.UserId)
                {
                    _userManagementModel.UpdateProfilePictureByUser(ControllerContext, selection.UserId, user.Email, user.FirstName + " " + user.LastName);
                }
                else
                {
                    _userManagementModel.UpdateProfilePictureByAdmin(ControllerContext, selection.UserId, user.Email, user.FirstName + " " + user.LastName, Convert.ToString(HttpContext.Session["displayname"]));
                }
                return Json(new { picture = profilePictureFileName, timezone = currentTimeZone });
            }
            catch (Exception ex)
            {
                LogExtension.LogError(string.Empty, "Error in updating profile picture.", ex, MethodBase.GetCurrentMethod(), "");
                // On failure, including an unauthorized caller, both fields are empty strings.
                return Json(new { picture = string.Empty, timezone = string.Empty });
            }
        }

        /// <summary>
        /// Updates names and contact number for the signed-in user; the email comes from the
        /// principal, so only the caller's own record can change.
        /// </summary>
        public JsonResult UpdateUserProfile()
        {
            try
            {
                // Same return URL rule as UpdatePassword, except a present but blank value reaches
                // new Uri and fails into the catch.
                var returnUrl = HttpContext.Request["returnurl"] != null ? new Uri(HttpContext.Request["returnurl"]).ToString() != new Uri(Request.Url.AbsoluteUri).GetLeftPart(UriPartial.Authority) ? new Uri(HttpContext.Request["returnurl"]).ToString() : string.Empty : string.Empty;
                // Host passed to the profile-update notification: the return URL's host when
                // given, else this request's host.
                var returnUrlHost = HttpContext.Request["returnurl"] != null ? new Uri(HttpContext.Request["returnurl"]).DnsSafeHost : new Uri(Request.Url.AbsoluteUri).DnsSafeHost;
                var accessToken = string.Empty;
                // Names are title-cased with the current culture, for example "ann" becomes "Ann";
                // a missing firstname or lastname makes ToTitleCase throw and the request reports
                // failure.
                User userDetail = new() { Email = (HttpContext.User as ServerPrincipal).UserEmail, FirstName = CultureInfo.CurrentCulture.TextInfo.ToTitleCase(HttpContext.Request["firstname"]), LastName = CultureInfo.CurrentCulture.TextInfo.ToTitleCase(HttpContext.Request["lastname"]), Contact = HttpContext.Request["mobile"], DisplayName = CultureInfo.CurrentCulture.TextInfo.ToTitleCase(HttpContext.Request["firstname"]) + " " + CultureInfo.CurrentCulture.TextInfo.ToTitleCase(HttpContext.Request["lastname"]) };
                User previousValue = _userManagement.FindUserByEmail(userDetail.Email);
                // Change summary for the notification: each new field holds the new value only
                // when it differs from the stored one, otherwise null, alongside the previous
                // values.
                Dictionary<string, string> detail = new() { { "userId", previousValue.UserId.ToString() }, { "firstName", previousValue.FirstName == CultureInfo.CurrentCulture.TextInfo.ToTitleCase(Request["firstname"]) ? null : CultureInfo.CurrentCulture.TextInfo.ToTitleCase(Request["firstname"]) }, { "lastName", previousValue.LastName == CultureInfo.CurrentCulture.TextInfo.ToTitleCase(Request["lastname"]) ? null : CultureInfo.CurrentCulture.TextInfo.ToTitleCase(Request["lastname"]) }, { "mobile", previousValue.Contact == Request["mobile"] ? null : Request["mobile"] }, { "email", previousValue.Email }, { "previousFirstName", previousValue.FirstName }, { "previousMobile", previousValue.Contact }, { "previousLastName", previousValue.LastName } };
                DateTime modifiedDate = DateTime.UtcNow;
                // Display name is rebuilt as first name, space, last name, and the modified date
                // is set to the current UTC time.
                var columns = new List<UpdateColumn>
                {
                    new UpdateColumn { ColumnName = GlobalAppSettings.DBColumns.DB_User.FirstName, Value = userDetail.FirstName },
                    new UpdateColumn { ColumnName = GlobalAppSettings.DBColumns.DB_User.LastName, Value = userDetail.LastName },
                    new UpdateColumn { ColumnName = GlobalAppSettings.DBColumns.DB_User.Contact, Value = userDetail.Contact },
                    new UpdateColumn { ColumnName = GlobalAppSettings.DBColumns.DB_User.DisplayName, Value = userDetail.DisplayName },
                    new UpdateColumn { ColumnName = GlobalAppSettings.DBColumns.DB_User.ModifiedDate, Value = modifiedDate }
                };
                // Nothing else, notification or session, is touched when the database update
                // fails.
                var updateUserDetails = _userManagement.UpdateUserProfileDetails(columns, previousValue.UserId);
                if (!updateUserDetails)
                {
                    return Json(new { Data = new { success = false, status = "error", message = "User profile update failed." } });
                }
                _userManagementModel.ProfileUpdateByUser(ControllerContext, detail, userDetail.Email, userDetail.DisplayName, returnUrlHost);
                // Session values are refreshed so later pages and admin notifications use the new
                // display name.
                HttpContext.Session["displayname"] = CultureInfo.CurrentCulture.TextInfo.ToTitleCase(HttpContext.Request["firstname"]) + " " + CultureInfo.CurrentCulture.TextInfo.ToTitleCase(HttpContext.Request["lastname"]);
                HttpContext.Session["emailaddress"] = userDetail.Email;
                // With an accepted return URL, a user token is generated from the updated details
                // and returned in place of the time zone.
                if (updateUserDetails && !string.IsNullOrEmpty(returnUrl) && IsAllowedReturnUrl(returnUrl))
                {
                    // The token needs the user id, which the request-built object lacks, so it is
                    // copied from the stored record.
                    userDetail.UserId = previousValue.UserId;
                    accessToken = _userProfile.GenerateUserToken(userDetail);
                    var data = new
                    {
                        success = true,
                        status = "success",
                        show_message = true,
                        returnUrl = returnUrl,
                        accessToken = accessToken
                    };
                    return Json(new { Data = data });
                }
                else
                {
                    // Without a redirect, the client gets the change summary and the user's
                    // formatted time zone.
                    string currentTimeZone = GlobalAppSettings.GetFormattedTimeZone(modifiedDate, previousValue.UserId);
                    var message = new { success = true, status = "success", message = "User profile has been updated successfully.", detail = detail };
                    return Json(new { Data = message, timezone = currentTimeZone });
                }
            }
            catch (Exception)
            {
                var message = new { success = false, status = "error", message = "User profile update failed." };
                return Json(new { Data = message });
            }
        }

        /// <summary>
        /// Saves the caller's UI language and sets the i18n cookies so later requests use it.
        /// </summary>
        public JsonResult UpdateUserLanguagePreference()
        {
            try
            {
                // Return URL rule as in UpdateUserProfile; the host falls back to this request's
                // host when no returnurl is sent.
                string returnUrl = HttpContext.Request["returnurl"] != null ? new Uri(HttpContext.Request["returnurl"]).ToString() != new Uri(Request.Url.AbsoluteUri).GetLeftPart(UriPartial.Authority) ? new Uri(HttpContext.Request["returnurl"]).ToString() : string.Empty : string.Empty;
                string returnUrlHost = HttpContext.Request["returnurl"] is null ? new Uri(HttpContext.Request.Url.AbsoluteUri).DnsSafeHost : new Uri(HttpContext.Request["returnurl"]).DnsSafeHost;
                // A missing languageSettings value throws here and is reported as a failed update.
                var language = HttpContext.Request["languageSettings"].ToLower();
                // The language is stored as serialized XML together with its modification time.
                string xmlLanguageSetting = LanguageSettingSerializer.LanguageSettingsXmlSerializer(new LanguageSettings { Language = language, ModifiedDate = DateTime.UtcNow });
                var columnsLanguageSetting = new List<UpdateColumn>
                {
                    new UpdateColumn { ColumnName = GlobalAppSettings.DBColumns.DB_UserPreference.Language, Value = xmlLanguageSetting}
                    , new UpdateColumn { ColumnName = GlobalAppSettings.DBColumns.DB_UserPreference.ModifiedDate, Value = DateTime.UtcNow },
                };
                User user = _userManagement.GetUserDetail_ByEmail((HttpContext.User as ServerPrincipal).UserEmail);
                bool updateUserPreference = _userManagement.AddOrUpdateUserPreferenceDetails(columnsLanguageSetting, (HttpContext.User as ServerPrincipal).UserId);
                if (!updateUserPreference)
                {
                    return Json(new { Data = new { success = false, status = "error", message = "Account preference update failed." } });
                }
                // The stored preference is read back so the cookie carries exactly what was saved.
                UserPreference userPreferenceDetail = _userManagement.GetUserPreferenceLanguageSettings((System.Web.HttpContext.Current.User as ServerPrincipal).UserId);
                // Both cookies are HttpOnly and last one year; the second marks the language as an
                // explicit user choice.
                HttpContext.Response.Cookies.Add(new HttpCookie("i18n.userlangtag") { Value = userPreferenceDetail.LanguageSettings.Language, HttpOnly = true, Expires = DateTime.UtcNow.AddYears(1) });
                HttpContext.Response.Cookies.Add(new HttpCookie("i18n.userpreferencetag") { Value = "true", HttpOnly = true, Expires = DateTime.UtcNow.AddYears(1) });
                // With an accepted return URL, a preference token built from the user and saved
                // preference is returned for that destination.
                if (updateUserPreference && !string.IsNullOrEmpty(returnUrl) && IsAllowedReturnUrl(returnUrl))
                {
                    string accessPreferenceToken = _userProfile.GenerateUserPreferenceToken(user, userPreferenceDetail);
                    var data = new
                    {
                        success = true,
                        status = "success",
                        show_message = true,
                        returnUrl = returnUrl,
                        accessPreferenceToken = accessPreferenceToken
                    };
                    return Json(new { Data = data });
                }
                else
                {
                    // Without a redirect, the response echoes the columns that were written.
                    var message = new { success = true, status = "success", message = "Account preference has been updated successfully.", detail = columnsLanguageSetting };
                    return Json(new { Data = message });
                }

            }
            catch (Exception)
            {
                var message = new { success = false, status = "error", message = "Account preference update failed." };
                return Json(new { Data = message });
            }

        }

        /// <summary>
        /// Download user data after export request is completed.
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public ActionResult DownloadUserData(string fileName)
        {
            try
            {
                // The export folder is keyed by the caller's user id, so each user reads only from
                // their own folder.
                Guid userID = _userManagement.GetUserId((HttpContext.User as ServerPrincipal).UserEmail);
                string appdata = Path.Combine(new string[]
                {
                 $"{Syncfusion.Server.Base.GlobalAppSettings.GetAppDataFolderPath()}Temporary_Files\\userdata\\{userID}"
                });

                // A trailing separator is added before the prefix check so a sibling folder whose
                // name merely starts with the same id does not pass.
                string userDataFolder = Path.GetFullPath(appdata.TrimEnd('\\', '/') + "\\");
                string filePath = Path.GetFullPath(appdata + "\\" + fileName);
                // fileName is resolved to a full path; a value such as "..\x.zip" resolves outside
                // the folder and is refused.
                if (!filePath.StartsWith(userDataFolder, StringComparison.OrdinalIgnoreCase))
                {
                    throw new UnauthorizedAccessException("The requested file is not in the user data folder.");
                }

                // The bytes are read into memory first because the folder is removed below before
                // the response is sent.
                byte[] file = System.IO.File.ReadAllBytes(filePath);
                if (!Directory.Exists(appdata))
                {
                    System.IO.Directory.CreateDirectory(appdata);
                }
                else
                {
                    // Deleting the folder means each export can be downloaded only once.
                    FileHelpers.DeleteDirectory(appdata);
                }

                return File(file, "application/zip", fileName);
            }
            catch (Exception ex)
            {
                LogExtension.LogError(string.Empty, "Error while downloading user data", ex, MethodBase.GetCurrentMethod(), "");
                // Errors are logged and rethrown, so the caller sees the framework's error
                // handling rather than a JSON result.
                throw;
            }
        }

        /// <summary>
        /// UserAccountDeleteCancelRequest
        /// </summary>
        /// <param name="returnUrl">returnUrl</param>
        /// <returns>JsonResult</returns>

        [HttpPost]
        public JsonResult UserAccountDeleteCancelRequest(string returnUrl)
        {
            bool status = false;
            // The return target is taken from the referrer's "returnUrl" query value; an absent
            // referrer yields null.
            var returnUrlFromReferrer = HttpUtility.ParseQueryString(Request.UrlReferrer?.Query ?? string.Empty)["returnUrl"];
            try
            {
                Guid userId = (HttpContext.User as ServerPrincipal).UserId;
                // When no close request is pending there is nothing to cancel, so the result is
                // treated as success.
                status = GlobalAppSettings.IsUserRequestedToCloseAccount(userId) ? _userProfile.UserAccountDeleteCancelRequest(userId) : true;

            }
            catch (Exception ex)
            {
                // An exception leaves status false, so the response reports failure with a null
                // ReturnUrl.
                LogExtension.LogError(string.Empty, "Error in cancelling user account delete request.", ex, MethodBase.GetCurrentMethod(), "");
            }
            // On success the client is sent to the referrer's return URL if present and allowed,
            // otherwise to the profile page.
            return Json(new { Success = status, ReturnUrl = status ? string.IsNullOrWhiteSpace(returnUrlFromReferrer) || !IsAllowedReturnUrl(returnUrlFromReferrer) ? Url.Action("ProfilePage", "User") : returnUrlFromReferrer : null });
        }

        /// <summary>
        /// UserAccountClosed
        /// </summary>
        /// <returns>ActionResult</returns>

        public ActionResult UserAccountClosed()
        {
            // The closed-account page is shown only while a close request is pending; otherwise
            // the user goes back to the profile page.
            return GlobalAppSettings.IsUserRequestedToCloseAccount((HttpContext.User as ServerPrincipal).UserId) ? View() : (ActionResult)RedirectToAction("ProfilePage");
        }

        /// <summary>
        /// Records a close request for the caller by setting the flag and the current UTC time on
        /// the user row.
        /// </summary>
        public ActionResult DeleteUserData()
        {
            Guid userId = (HttpContext.User as ServerPrincipal).UserId;
            if (_userManagement.UpdateUserProfileDetails(new List<UpdateColumn> { new UpdateColumn { ColumnName = GlobalAppSettings.DBColumns.DB_User.IsCloseRequest, Value = true }, new UpdateColumn { ColumnName = GlobalAppSettings.DBColumns.DB_User.CloseRequestDate, Value = DateTime.UtcNow } }, userId))
            {
                // The close-request notification is sent only when the update succeeds; the
                // redirect below happens either way.
                _userManagementModel.NotifyUserAccountCloseRequested(_userManagement.FindUserByUserId(userId));
            }
            // UserAccountClosed shows its page only if the flag was saved, so a failed update
            // lands back on the profile page.
            return RedirectToAction("UserAccountClosed");
        }
        #endregion

    }

}
#pragma warning restore CS1591 // To enable missing XML document comment warning.
