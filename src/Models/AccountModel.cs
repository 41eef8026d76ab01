/*
 * Backs the identity provider's account flows: checking sign-in credentials, setting forms-auth
 * cookies and session values after sign-in, activating tenants and their users, resending
 * activation codes, adding externally authenticated users to a tenant, and making code verifier
 * and challenge pairs. LogOn decodes an encrypted header and passes the user name and password to
 * IsValidCredentials, which reads the user through the shared UserManagement field.
 * SetLoginCookies calls UpdateSession synchronously and then runs UpdateUserLogin on a background
 * task, so session values exist before the request ends while login bookkeeping may finish later.
 * Tenant work goes through the registration, information and IDP user helpers held in fields.
 */
namespace Syncfusion.Server.IdentityProvider.Models
{
    #region namespaces

    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Text;
    using System.Threading.Tasks;
    using System.Web;
    using System.Web.Mvc;
    using System.Web.Security;
    using System.Web.Script.Serialization;
    using Syncfusion.Server.Base;
    using Syncfusion.Server.Base.ActiveDirectory;
    using Syncfusion.Server.Base.DataClasses;
    using Syncfusion.Server.Base.DataClasses.CryptoService.Keys;
    using Syncfusion.Server.Base.Encryption;
    using Syncfusion.Server.Base.Helpers;
    using Syncfusion.Server.Base.Logger;
    using System.Net.Http;
    using Microsoft.Owin.Security;
    using i18n;
    using Newtonsoft.Json;
    #endregion

    public sealed class AccountModel
    {
        /// <summary>
        /// Instance settings object, used here only for the IsAdmin check in UpdateSession.
        /// </summary>
        private readonly GlobalAppSettings _globalAppSettings;
        /// <summary>
        /// Decrypts the user-name, credential and request-mode segments that LogOn receives; built
        /// once per model from the fixed token key and init vector.
        /// </summary>
        private readonly TokenCryptography _tokenCryptography = new TokenCryptography(TokenCryptoServiceKeys.KeyBytes, TokenCryptoServiceKeys.InitVectorBytes);
        /// <summary>
        /// Shared user-store access bound to the global query builder and data provider; used for
        /// credential lookup, login tokens, login time, language preferences and activation codes.
        /// </summary>
        private readonly UserManagement _userManagement = new UserManagement(GlobalAppSettings.QueryBuilder, GlobalAppSettings.DataProvider);
        private readonly TenantRegistrationManagement _tenantRegistrationManagement = new TenantRegistrationManagement();
        private readonly TenantInformationManagement _tenantInformationManagement = new TenantInformationManagement();
        private readonly IDPUserManagement _idpUserManagement = new IDPUserManagement();

        public AccountModel()
        {
            this._globalAppSettings = new GlobalAppSettings();
        }


        /// <summary>
        ///     This function is used to update session variables whenever user logs in
        /// </summary>
        public void UpdateSession(User userInfo)
        {
            var usermanagement = new UserManagement();
            // When no user is passed, the current principal is cast to ServerPrincipal and its
            // UserId is used to load the user, so callers without a user object must run inside an
            // authenticated request.
            var userDetail = userInfo ?? usermanagement.FindUserByUserId((HttpContext.Current.User as ServerPrincipal).UserId);
            // Each value goes into session under a fixed key string; readers elsewhere depend on
            // these exact keys, so renaming one breaks them.
            HttpContext.Current.Session["displayname"] = userDetail.DisplayName;
            HttpContext.Current.Session["firstname"] = userDetail.FirstName;
            HttpContext.Current.Session["lastname"] = userDetail.LastName;
            // IsAdmin and AdminType are computed from the user id at this moment and stay as
            // stored until UpdateSession runs again.
            HttpContext.Current.Session["IsAdmin"] = this._globalAppSettings.IsAdmin(userDetail.UserId);
            HttpContext.Current.Session["emailaddress"] = userDetail.Email;
            HttpContext.Current.Session["AdminType"] = GlobalAppSettings.GetAdminType(userDetail.UserId);
        }


        /// <summary>
        ///     This function is used to check the credentials entered are valid or not
        /// </summary>
        public LogOnResponse IsValidCredentials(string userName, string password)
        {

            LogExtension.LogInfo(string.Empty, "Checking the credentials are valid.", MethodBase.GetCurrentMethod(), "");
            // Lookup is by email, so userName is expected to hold an email address; a null result
            // falls through to InvalidEmail at the end.
            var user = _userManagement.FindUserByEmail(userName);
            if (user != null)
            {
                LogExtension.LogInfo(string.Empty, "Data returned from database.", MethodBase.GetCurrentMethod(), "");
                var hashedPassword = string.Empty;

                // Each property read is guarded on its own, so a failure leaves only that value at
                // its default (empty hash, inactive, not deleted) while the others are still read.
                try
                {
                    hashedPassword = user.Password;
                }
                catch (Exception ex)
                {
                    LogExtension.LogError(string.Empty, "Exception while getting password from user Object.", ex, MethodBase.GetCurrentMethod(), "");
                }

                var isActive = false;
                var isDeleted = false;

                try
                {
                    isActive = user.IsActive;
                }
                catch (Exception ex)
                {
                    LogExtension.LogError(string.Empty, "Exception while getting status from user Object.", ex, MethodBase.GetCurrentMethod(), "");
                }

                try
                {
                    isDeleted = user.IsDeleted;
                }
                catch (Exception ex)
                {
                    LogExtension.LogError(string.Empty, "Exception while getting isDeleted from user object.", ex, MethodBase.GetCurrentMethod(), "");
                }

                // Outcome table: active and not deleted goes on to the password check
                // (InvalidPassword or Success); active but deleted gives DeletedUser; inactive
                // gives InvalidUser whatever the deleted flag says.
                if (isActive && !isDeleted)
                {
                    if (!PasswordHash.ValidatePassword(password, hashedPassword))
                    {
                        return LogOnResponse.InvalidPassword;
                    }

                    return LogOnResponse.Success;
                }
                if (isActive)
                {
                    return LogOnResponse.DeletedUser;
                }
                return LogOnResponse.InvalidUser;
            }
            LogExtension.LogError(string.Empty, "Exception on ExecuteNonQuery - Error in getting user options.", new Exception("Internal Server Error"), MethodBase.GetCurrentMethod(), "Login error due to database connectivity.");
            LogExtension.LogInfo(string.Empty, "Data returned from database as null.", MethodBase.GetCurrentMethod(), "");
            return LogOnResponse.InvalidEmail;
        }



        /// <summary>
        ///     To Verify User Login Credentials
        /// </summary>
        public ApiResponse LogOn(string authHeader, string ipAddress, string requestMode = null)
        {
            // status starts true and each non-success branch below clears it; result starts as
            // InvalidUser.
            var status = true;
            var result = LogOnResponse.InvalidUser;
            var message = string.Empty;
            string userName = string.Empty;
            try
            {
                if (!string.IsNullOrWhiteSpace(authHeader))
                {
                    // The optional requestMode is base64 of UTF-8 text holding an encrypted token;
                    // after decryption its second ';'-separated field replaces the caller's
                    // ipAddress, so a decrypted "a;b" makes ipAddress b.
                    if (!string.IsNullOrWhiteSpace(requestMode))
                    {
                        var decodeIP = Encoding.UTF8.GetString(Convert.FromBase64String(requestMode));
                        ipAddress = _tokenCryptography.Decrypt(decodeIP).Split(';')[1];
                    }
                    // authHeader is base64 of UTF-8 text shaped as encryptedUser:encryptedCreds,
                    // split at the first colon; with no colon IndexOf returns -1, Substring
                    // throws, and the generic catch returns ApiStatus false.
                    var decode = Encoding.UTF8.GetString(Convert.FromBase64String(authHeader));
                    var colonIndex = decode.IndexOf(":");
                    var encodedUserName = decode.Substring(0, colonIndex);
                    // The decrypted user token is ';'-separated and only its first field, the
                    // email, is used.
                    userName = _tokenCryptography.Decrypt(encodedUserName).Split(';')[0];
                    var encodedUserCreds = decode.Substring(colonIndex + 1);
                    // The decrypted credentials split into [0] an encrypted password and [1] the
                    // client IP recorded in the header; a missing second field throws and is
                    // caught below.
                    var plainUserCreds = _tokenCryptography.Decrypt(encodedUserCreds).Split(';');
                    var credentialPassword =  Cryptography.Decryption(plainUserCreds[0]);
                    // One character is dropped from each end of the decrypted password, so a
                    // 10-character value yields its middle 8; a value shorter than 2 characters
                    // throws.
                    credentialPassword = credentialPassword.Substring(1, credentialPassword.Length - 2);
                    // Credentials are checked before the IP comparison, so the user lookup runs
                    // even when the IP does not match.
                    result = IsValidCredentials(userName, credentialPassword);
                    // The IP inside the credentials must equal the effective ipAddress, which may
                    // have been replaced from requestMode; on a mismatch the credential outcome
                    // only feeds the status text and the message becomes unauthorized.
                    if (ipAddress == plainUserCreds[1])
                    {
                        switch (result)
                        {
                            case LogOnResponse.Success:
                                message = "Logged in successfully.";
                                break;
                            case LogOnResponse.InvalidPassword:
                                status = false;
                                message = "Invalid password.";
                                break;
                            case LogOnResponse.UserIsLocked:
                                status = false;
                                message = "User has been locked.";
                                break;
                            case LogOnResponse.InvalidEmail:
                                status = false;
                                message = "Invalid email address.";
                                break;
                            case LogOnResponse.InvalidUser:
                                status = false;
                                message = "Invalid user.";
                                break;
                            case LogOnResponse.DeletedUser:
                                status = false;
                                message = "Deleted user.";
                                break;
                        }
                    }
                    else
                    {
                        status = false;
                        message = "You are not an authorized user.";
                    }
                }
                LogExtension.LogInfo(string.Empty, "Result from ApiResponse(Login)" + result + "; ApiResponse.ApiData values: Status=" + status + "; message=" + message + ";status text=" + result, MethodBase.GetCurrentMethod(), "");
                // StatusText comes from the LogOnResponse value, so it still reflects the
                // credential check when the IP mismatch set the message.
                var returnValue = new ApiData
                {
                    Success = status,
                    Message = message,
                    StatusText = result.ToStatusText()
                };
                if (returnValue != null)
                { LogExtension.LogInfo(string.Empty, "Api data is not null from api.", MethodBase.GetCurrentMethod(), ""); }
                // ApiStatus true means the call completed; whether sign-in succeeded is carried in
                // Data.Success.
                return new ApiResponse
                {
                    ApiStatus = true,
                    Data = returnValue
                };
            }
            catch (ApiException apiEx)
            {
                ApiData apiData;
                // UserNotFoundError is reported to the caller as an invalid email rather than the
                // raw API message.
                if (apiEx.ErrorCode == ErrorCode.UserNotFoundError)
                {
                    apiData = new ApiData { Message = "Invalid email address.", StatusText = LogOnResponse.InvalidEmail.ToStatusText(), Success = false };
                }
                else
                {
                    // Other API errors surface their message as both Message and StatusText, still
                    // with ApiStatus true.
                    apiData = new ApiData { Message = apiEx.ErrorMessage, StatusText = apiEx.ErrorMessage, Success = false };
                }
                return new ApiResponse
                {                    
                    Data = apiData,
                    ApiStatus = true
                };
            }
            catch (Exception ex)
            {
                LogExtension.LogError(string.Empty, "Error in accounts login.", ex, MethodBase.GetCurrentMethod(), "");
                // Unexpected failures, such as malformed base64 or a missing colon, are the path
                // that returns ApiStatus false.
                return new ApiResponse
                {
                    Data = new ApiData
                    {
                        Message = ex.Message,
                        StatusText = ex.Message,
                        Success = false
                    },
                    ApiStatus = false
                };
            }
        }

        /// <summary>
        /// Update user login Details.
        /// </summary>
        public void UpdateUserLogin(string email, string ipAddress, string domain, DirectoryType directoryTypeId)
        {
            try
            {
                // Records a login token for the email's user with the IP, an empty third field,
                // the host domain and directory type; a missing user throws on UserId and is
                // logged and swallowed like any other failure.
                _userManagement.AddUserToken(_userManagement.FindUserByEmail(email).UserId, ipAddress, string.Empty, domain, directoryTypeId);
            }
            catch (Exception ex)
            {
                LogExtension.LogError(string.Empty, "Error in update user login", ex, MethodBase.GetCurrentMethod(), "");
            }
        }
        /// <summary>
        /// Delegates to the registration helper; this model adds no checks.
        /// </summary>
        public UnprotectJwtToken UnprotectJwtToken(string token)
        {
            return _tenantRegistrationManagement.UnprotectJwtToken(token);
        }

        /// <summary>
        /// Get tenant info by using an activation code
        /// </summary>        
        public TenantInfo FindTenantByActivationCode(string activationCode, Guid tenantInfoId)
        {
            // Passes both the code and the tenant info id to the registration helper unchanged.
            return _tenantRegistrationManagement.FindTenantByActivationCode(activationCode, tenantInfoId);
        }

        /// <summary>
        /// Activate tenant
        /// </summary>        
        public bool ActivateTenant(TenantInfo tenantInfo)
        {
            // Steps run in order user, tenant, tenant information; a failure at either of the
            // first two returns false and leaves later records untouched, and true is returned
            // once both succeed and the tenant information step has run.
            if (_tenantRegistrationManagement.ActivateUser(tenantInfo.User.UserId))
            {
                if (_tenantRegistrationManagement.ActivateTenant(tenantInfo.Tenant.TenantId, tenantInfo.User.UserId))
                {
                    // Activate Tenant Information
                    _tenantRegistrationManagement.ActivateTenantInformation(tenantInfo.TenantInfoId, (TenantType)tenantInfo.TenantTypeId);
                    return true;
                }
                return false;
            }
            return false;
        }
        /// <summary>
        /// Splits a comma-separated list: at each comma the text before it is added, that prefix
        /// and the comma are removed, and i is reset to -1 so scanning restarts at 0; with no comma
        /// left the rest is added and url is emptied, ending the loop. Traces: "a,b,c" gives a, b,
        /// c; "a," gives only a; ",a" gives an empty entry then a; an empty string gives an empty
        /// list.
        /// </summary>
        public List<string> GetUrlList(string url)
        {
            List<string> urlList = new List<string>();
            for (int i = 0; i < url.Length; i++)
            {
                if (url.Contains(","))
                {
                    if (url[i] == ',')
                    {
                        urlList.Add(url.Substring(0, i));
                        url = url.Remove(0, url.Substring(0, i + 1).Length);
                        i = -1;
                    }
                }
                else
                {
                    urlList.Add(url);
                    url = string.Empty;
                }
            }
            return urlList;
        }
        public ReSendActivationCode ResendUserActivationCode(UserLoginValidator loginValidator)
        {
            var status = new Result();
            // The new 12-character code and a two-day UTC expiry are made up front and used only
            // if the update below runs.
            string activationCode = _userManagement.GenerateRandomCode(12);
            var expirationDate = DateTime.UtcNow.AddDays(2);
            var result = new ReSendActivationCode();
            try
            {
                var user = _userManagement.GetUserDetail_ByEmail(loginValidator.TenantEmail);
                // Only an existing, not yet activated user gets a new code; otherwise the method
                // falls through and returns the initial status with no code.
                if ((user!=null) && (!user.IsActivated))
                {
                    //Update Activation Code
                    var where = new List<ConditionColumn>
                               {
                                    // The row is matched on both the caller-supplied current
                                    // activation code and the user id, so a wrong or stale code
                                    // matches no row.
                                    new ConditionColumn
                                    {
                                        ColumnName = GlobalAppSettings.DBColumns.DB_User.ActivationCode,
                                        Condition = Condition.Equal,
                                        Value = loginValidator.ActivationCode
                                    },
                                  new ConditionColumn
                                  {
                                      ColumnName = GlobalAppSettings.DBColumns.DB_User.Id,
                                      Condition = Condition.Equal,
                                      LogicalOperator = LogicalOperator.And,
                                      Value = user.UserId
                                  }
                               };
                    // Replaces the code, stamps the modified date and moves the expiry to the
                    // two-day value.
                    var updateColumn = new List<UpdateColumn>
						                     {
													 new UpdateColumn
													   {
														   ColumnName = GlobalAppSettings.DBColumns.DB_User.ActivationCode,
														   Value = activationCode
													   },
													 new UpdateColumn
													   {
														   ColumnName = GlobalAppSettings.DBColumns.DB_User.ModifiedDate,
														   Value = DateTime.UtcNow
													   },
														new UpdateColumn
													   {
														   ColumnName = GlobalAppSettings.DBColumns.DB_User.ActivationExpirationDate,
														   Value = expirationDate
													   }
						                     };

                    status = GlobalAppSettings.DataProvider.ExecuteNonQuery(GlobalAppSettings.QueryBuilder.UpdateRowInTable(GlobalAppSettings.DBColumns.DB_User.DB_TableName, updateColumn, @where));
                    // The mail carrying the new code is sent only after the update reports
                    // success, and the new code is returned with the status.
                    if (status.Status)
                    {
                        //Send activation code to user
                        _idpUserManagement.SendSelfActivationMail(user, loginValidator.Subdomain, loginValidator.TenantId, activationCode, loginValidator.CallBackUri, isActivate: true, isUrlProtocol: "");
                        result.Status = status.Status;
                        result.ActivationCode = activationCode;
                        return result;
                    }
                    
                }

            }
            catch (ApiException exception)
            {
                LogExtension.LogError(string.Empty, string.Concat("\nError code:", exception.ErrorCode, ",\nStatus message:", exception.ErrorMessage, ",\nReturned from:", exception.ReturnedFrom, "\n"), exception, MethodBase.GetCurrentMethod(), "");
                // API errors are logged with code, message and origin and then rethrown; other
                // errors are logged with the email and end in the status result below.
                throw;
            }
            catch (Exception ex)
            {
                LogExtension.LogError(string.Empty, "Error in resending user activation code ", ex, MethodBase.GetCurrentMethod(), " Email - " + loginValidator.TenantEmail);
            }
            // Reached for a missing user, an already activated user, a failed update or a non-API
            // error; ActivationCode stays unset.
            result.Status = status.Status;
            return result;
        }
        /// <summary>
        /// Sets activated column to true in tenant table in each tenant 
        /// </summary>
        /// <param name="email"></param>
        public bool ActivateUserInTenants(string email, DateTime modifyDate)
        {
            try
            {
                // A null tenant list throws here and returns false through the catch.
                var userTenants = _idpUserManagement.GetUserTenants(email);
                if (userTenants.Count != 0)
                {
                    // Per-tenant activations run on a background task, in parallel across tenants,
                    // and the method returns true as soon as they are scheduled; errors inside
                    // that task do not reach this method's catch. An empty list schedules nothing
                    // and still returns true.
                    Task.Factory.StartNew(() =>
                    {
                        Parallel.ForEach(userTenants, item =>
                        {
                            _idpUserManagement.ActivateUserInTenant(email, item, modifyDate);
                        });
                    });
                }
                return true;
            }
            catch (Exception ex)
            {
                LogExtension.LogError(string.Empty, "Error while activate user tenants", ex, MethodBase.GetCurrentMethod(), " Emailaddress - " + email);
                return false;
            }
        }
        /// <summary>
        /// To Get Tenant Details by UserId
        /// </summary>
        /// <param name="id">Tenant Id(Guid)</param>
        /// <returns>Tenant DNS</returns>
        public string GetTenantDnsForUserLogin(string id)
        {
            try
            {
                // id must parse as a GUID; a bad value throws, is logged and yields an empty
                // string, while an unknown tenant yields null through the null-conditional.
                var result = new TenantInformationManagement().GetTenantDetails(Guid.Parse(id));
                return result?.Tenant.DNS;
            }
            catch (Exception ex)
            {
                LogExtension.LogError(string.Empty, "Error while finding tenant DNS", ex, MethodBase.GetCurrentMethod(), " Id - " + id);
                return string.Empty;
            }
        }
        /// <summary>
        ///     This function will set the login cookies in the browser for the session active on that browser
        /// </summary>
        /// <param name="userDetail">- information of the user returned from the authorization server</param>
        /// <param name="isPersistent">- true or false based on the persistency required for the session</param>
        /// <param name="directoryType">- indicates the directory type of the user</param>
        /// <param name="ipAddress"></param>
        /// <param name="host"></param>
        /// <param name="clientId"></param>
        public void SetLoginCookies(User userDetail, bool isPersistent, DirectoryType directoryType, string ipAddress = null, string host = null, string clientId = null)
        {
            // The forms-auth cookie is keyed by email; time zone and session values are set for
            // this request before any background work starts.
            FormsAuthentication.SetAuthCookie(userDetail.Email, isPersistent);
            GlobalAppSettings.SetTimeZone(userDetail.UserId);
            UpdateSession(userDetail);
            // A clientId overrides any host argument: an external client id is treated as a tenant
            // id and resolved to that tenant's DNS, while the internal app client uses the
            // referrer's scheme and authority, or an empty string when there is no referrer.
            if (clientId != null)
            {
                host = (clientId != CloudAppConfig.InternalAppClientId) ? GetTenantDnsForUserLogin(clientId) : ((HttpContext.Current.Request.UrlReferrer == null) ? string.Empty : HttpContext.Current.Request.UrlReferrer.GetLeftPart(UriPartial.Authority));
            }
            // Login time and the token record are written on a background task, so the request
            // does not wait for them; UpdateUserLogin logs and swallows its own errors.
            Task.Factory.StartNew(() =>
            {
                _userManagement.UpdateLoginTime(userDetail.UserId, DateTimeOffset.UtcNow.UtcDateTime);
                UpdateUserLogin(userDetail.Email, ipAddress, host, directoryType);
            });

        }

        /// <summary>
        ///     This function will set the culture cookie
        /// </summary>
        /// <param name="userDetail">- the user for which we need to set the culture cookie</param>
        public void SetLanguageCookie(User userDetail)
        {
            // Language choice order: the user's stored language if non-blank, else the
            // i18n.systemlangtag request cookie, else the application default.
            var preference = _userManagement.GetUserPreferenceLanguageSettings(userDetail.UserId);

            var languageCookie = HttpContext.Current.Request.Cookies["i18n.systemlangtag"] != null ?
                HttpContext.Current.Request.Cookies["i18n.systemlangtag"].Value :
                LocalizedApplication.Current.DefaultLanguage;

            var culture = preference != null && !string.IsNullOrWhiteSpace(preference.LanguageSettings.Language) ? LanguageTag.GetCachedInstance(preference.LanguageSettings.Language) : LanguageTag.GetCachedInstance(languageCookie);

            // An invalid tag writes no user language cookie, but the preference flag cookie below
            // is still set.
            if (culture.IsValid())
            {
                var cookie = new HttpCookie("i18n.userlangtag")
                {
                    Value = culture.ToString(),
                    HttpOnly = true,
                    Expires = DateTime.UtcNow.AddYears(1)
                };
                HttpContext.Current.Response.Cookies.Add(cookie);
            }

            // Flags as "true" or "false" whether the language came from a stored user preference;
            // both cookies are HttpOnly and last one year.
            HttpContext.Current.Response.Cookies.Add(new HttpCookie("i18n.userpreferencetag")
            {
                Value = preference != null && !string.IsNullOrWhiteSpace(preference.LanguageSettings.Language) ? "true" : "false",
                HttpOnly = true,
                Expires = DateTime.UtcNow.AddYears(1)
            });
        }

        /// <summary>
        /// Gets Client Logo Image for login page
        /// </summary>
        /// <param name="id">Tenant Id</param>
        /// <returns>Logo Image Path</returns>
        public string GetClientLoginLogo(Guid id)
        {
            try
            {
                var tenantInfo = new TenantInformationManagement().GetTenantDetails(id);
                _tenantInformationManagement.GetSystemSettingsForTenant(tenantInfo.ConnectionString);
                // Builds DNS/prefix/identifier/get-client-logo from the tenant record; any
                // failure, such as an unknown tenant id, is logged and returns an empty string.
                return tenantInfo.Tenant.DNS + "/" + CloudAppConfig.TenantIdentifierPrefix + "/" + tenantInfo.Tenant.TenantIdentifier + "/" + "get-client-logo";
            }
            catch (Exception ex)
            {
                LogExtension.LogError(string.Empty, "Error while getting client login logo", ex, MethodBase.GetCurrentMethod(), "");
                return string.Empty;
            }
        }

        /// <summary>
        /// Gets a client-credentials token from the tenant info id and secret, posts the user to
        /// the tenant's bulk-add endpoint, and on success records a TenantUser row and starts group
        /// mapping. Returns the insert status; false when no token is issued, the API reply fails,
        /// or any exception occurs.
        /// </summary>
        public bool AddOpenIdUserinTenant(Guid tenantId, User user, AuthProviderLocation authLocation)
        {
            var isUserAdded = false;
            try
            {
                var tenantInfo = new TenantInformationManagement().GetTenantDetails(tenantId);
                var tokenHelper = new TenantAuthenticationHelper();
                var token = tokenHelper.GenerateToken(new Authentication
                {
                            AuthenticationType = TokenAuthenticationTypes.ClientCredentials,
                            ClientId = tenantInfo.TenantInfoId,
                            ClientSecret = tenantInfo.ClientSecret,
                            Resource = new Uri(ApiEndPoints.TenantTokenEndPoint(tenantInfo.Tenant.DNS, tenantInfo.Tenant.TenantIdentifier))
                            });
                if (token != null && !string.IsNullOrWhiteSpace(token.Access_token))
                {
                    var idpUserList = new List<IDPUser>();
                            // All date fields, including activation expiry and last reset attempt,
                            // are set to the current UTC time.
                            idpUserList.Add(new IDPUser
                            {
                                Email = user.Email,
                                FirstName = user.FirstName,
                                LastName = user.LastName,
                                DisplayName = user.DisplayName,
                                Username = user.Username,
                                UserId = user.UserId,
                                ExternalProviderId = user.ExternalProviderId,
                                Contact = user.Contact,
                                Picture = user.Picture,
                                IsActivated = user.IsActivated,
                                IsActive = user.IsActive,
                                DirectoryTypeId = user.DirectoryTypeId,
                                IsCloseRequest = user.IsCloseRequest,
                                CreatedDate = DateTimeOffset.UtcNow.UtcDateTime,
                                ModifiedDate = DateTimeOffset.UtcNow.UtcDateTime,
                                ActivationExpirationDate = DateTimeOffset.UtcNow.UtcDateTime,
                                LastResetAttempt = DateTimeOffset.UtcNow.UtcDateTime
                            });
                    // The single-user list is sent with an empty password and
                    // generate_user_for_all_group as "false", since bool.ToString gives "False"
                    // and it is lowered.
                    var password = string.Empty;
                    bool generatedForAllGroup = false;
                    var jsonParams = new
                            {
                                idpuser = idpUserList,
                        pwd = password,
                        generate_user_for_all_group = generatedForAllGroup.ToString().ToLower()
                            };
                    var jsonData = JsonConvert.SerializeObject(jsonParams);
                    var addUserEndpoint = ApiEndPoints.AddBulkUserEndPoint(tenantInfo.Tenant.DNS, tenantInfo.Tenant.TenantIdentifier);
                    var result = new ApiRequestClient(addUserEndpoint).ApiRequestExecuter(token, addUserEndpoint, HttpMethod.Post, jsonData);
                    var status = new JavaScriptSerializer().Deserialize<ApiResponse>(result.Data.ToString());
                    // Both the transport flag ApiStatus and the operation flag Status must be true
                    // before any local record is written.
                    if (status.ApiStatus && status.Status)
                    {
                        var expr = new Dictionary<string, object>
                            {
                                { GlobalAppSettings.DBColumns.DB_TenantUser.Id, Guid.NewGuid().ToString() },
                                { GlobalAppSettings.DBColumns.DB_TenantUser.UserId, user.UserId.ToString() },
                                { GlobalAppSettings.DBColumns.DB_TenantUser.TenantInfoId, tenantId.ToString() },
                                { GlobalAppSettings.DBColumns.DB_TenantUser.IsActive, true}
                            };
                        // The TenantUser row links the user to tenantId with a fresh id and the
                        // active flag, written through the global connection string; its status
                        // becomes the return value.
                        isUserAdded = GlobalAppSettings.DataProvider.ExecuteBulkQuery(GlobalAppSettings.QueryBuilder.AddToTable(GlobalAppSettings.DBColumns.DB_TenantUser.DB_TableName, expr), GlobalAppSettings.ConnectionString).Status;

                        //// Map the user permission in DS
                        var mapAuthUserApiEndpoint = ApiEndPoints.MapAuthUserWithGroupsEndPoint(tenantInfo.Tenant.DNS, tenantInfo.Tenant.TenantIdentifier);
                        var mapAuthUserData = JsonConvert.SerializeObject(new { UserId = user.UserId.ToString(), AuthLocation = authLocation });
                        // Group mapping is posted on a background task with the same token and is
                        // not awaited, so its outcome does not change the return value.
                        Task.Factory.StartNew(() => new ApiRequestClient(mapAuthUserApiEndpoint).ApiRequestExecuter(token, mapAuthUserApiEndpoint, HttpMethod.Post, mapAuthUserData));
                    }
                }
            }
            catch (Exception ex)
            {
                LogExtension.LogError(string.Empty, "Unable to provide user permission in Dashboard Server", ex, MethodBase.GetCurrentMethod(), string.Empty);
                return false;
            }
            return isUserAdded;
        }


        /// <summary>
        /// Create code challenge and return it with code verifier
        /// </summary>
        /// <param name="codeVerifier"></param>
        /// <returns></returns>
        public string CreateCodeChallenge(out string codeVerifier)
        {
            string codeChallenge;
            var rBytes = new byte[32];
            // The verifier is 32 random bytes as 64 lowercase hex characters; the challenge is the
            // SHA-256 of the verifier's UTF-8 bytes in base64url, 32 hash bytes giving 43
            // characters once padding is dropped.
            System.Security.Cryptography.RandomNumberGenerator.Create().GetBytes(rBytes);
            codeVerifier = ByteArrayToString(rBytes);
            using (var sha256 = System.Security.Cryptography.SHA256.Create())
            {
                var challengeBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(codeVerifier));
                codeChallenge = Encode(challengeBytes);
            }
            return codeChallenge;
        }

        /// <summary>
        /// Two lowercase hex digits per byte, so {0x0A, 0xFF} gives "0aff"; an empty array gives an
        /// empty string.
        /// </summary>
        public string ByteArrayToString(byte[] ba)
        {
            StringBuilder hex = new StringBuilder(ba.Length * 2);
            foreach (byte b in ba)
            {
                hex.AppendFormat("{0:x2}", b);
            }

            return hex.ToString();
        }

        /// <summary>
        /// Convert to base64URLencoding
        /// </summary>
        /// <param name="arg"></param>
        /// <returns></returns>
        public string Encode(byte[] arg)
        {
            // Turns standard base64 into unpadded base64url; 32 bytes encode to 44 characters
            // ending in one '=', cut to 43, and splitting on '=' is enough because padding only
            // appears at the end.
            var s = Convert.ToBase64String(arg); // Regular base64 encoder
            s = s.Split('=')[0]; // Remove any trailing '='s
            s = s.Replace('+', '-'); // 62nd char of encoding
            s = s.Replace('/', '_'); // 63rd char of encoding
            return s;
        }
    }
}
