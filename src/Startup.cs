/*
 * Builds the OWIN pipeline that signs users in through external identity providers and then acts
 * as an OAuth authorization server for its own clients. Configuration registers an external
 * sign-in cookie, an Azure AD OpenID Connect provider when SAML is enabled or the install is
 * cloud-hosted, the custom OAuth middleware, and an optional OpenID Connect provider taken from
 * the database, and finally calls ConfigureAuth. ConfigureAuth adds the passive application cookie
 * and the authorization server. The server's callbacks below check client redirect URIs and
 * credentials, store authorization codes in the OAuth token table and delete them once they are
 * redeemed, and carry refresh tokens as serialized tickets.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IdentityModel.Tokens;
using System.Threading.Tasks;
using Microsoft.Owin;
using Microsoft.Owin.Extensions;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.Cookies;
using Microsoft.Owin.Security.Infrastructure;
using Microsoft.Owin.Security.OAuth;
using Microsoft.Owin.Security.OpenIdConnect;
using Microsoft.Owin.Security.Notifications;
using Owin;
using Syncfusion.Server.Base;
using Syncfusion.Server.Base.Constants;
using Syncfusion.Server.Base.DataClasses;
using Syncfusion.Server.Base.Logger;
using Syncfusion.Server.IdentityProvider.Models;
using Microsoft.IdentityModel.Protocols;
using System.Reflection;
using System.Linq;
using Microsoft.Owin.Host.SystemWeb;
using System.Data;
using System.Collections.Concurrent;
using static Syncfusion.Server.Base.GlobalAppSettings.DBColumns;
using System.Data.Common;

namespace Syncfusion.Server.IdentityProvider
{
    /// <summary>
    /// Startup class to buid OWIN HTTP at the application start
    /// </summary>
    public class Startup
    {
        /// <summary>
        /// Authority for the OpenID Connect request
        /// </summary>
        private string authority = CloudAppConfig.IdaAAdInstance;

        /// <summary>
        /// Paths shared by the cookie middleware and the authorization server. The authorize and
        /// token endpoints and the cookie login and logout redirects all resolve against these
        /// constants.
        /// </summary>
        public const string AuthorizePath = "/oauth/v1/authorize";
        public const string TokenPath = "/oauth/token";
        public const string LoginPath = "/Authorization/Login";
        public const string LogoutPath = "/oauth/logout";


        /// <summary>
        /// Method to configure OAuth Authentication for the application to act as an identity provider and an authorization server
        /// </summary>
        /// <param name="app">Instance of the OWIN app builder receiving from the configuration method</param>
        public void ConfigureAuth(IAppBuilder app)
        {
            // Configure the application for OAuth based flow and cookies for silent login
            app.UseCookieAuthentication(new CookieAuthenticationOptions
            {
                AuthenticationType = "Cookies",
                AuthenticationMode = AuthenticationMode.Passive,
                LoginPath = new PathString(LoginPath),
                LogoutPath = new PathString(LogoutPath),
            });

            // Access tokens are written as JWTs by JwtTokenProvider and last seven days.
            // Authorization codes and refresh tokens go through the four callbacks below, and each
            // client request passes the redirect URI and credential checks first.
            app.UseOAuthAuthorizationServer(new OAuthAuthorizationServerOptions
            {

                AuthorizeEndpointPath = new PathString(AuthorizePath),
                TokenEndpointPath = new PathString(TokenPath),
                ApplicationCanDisplayErrors = true,
                AllowInsecureHttp = true,
                AccessTokenExpireTimeSpan = TimeSpan.FromDays(7),
                Provider = new OAuthAuthorizationServerProvider
                {
                    OnValidateClientRedirectUri = ValidateClientRedirectUri,
                    OnValidateClientAuthentication = ValidateClientAuthentication

                },
                AccessTokenFormat = new JwtTokenProvider(),
                AuthorizationCodeProvider = new AuthenticationTokenProvider()
                {
                    OnCreate = CreateAuthenticationCode,
                    OnReceive = ReceiveAuthenticationCode
                },
                RefreshTokenProvider = new AuthenticationTokenProvider()
                {
                    OnCreate = CreateRefreshToken,
                    OnReceive = ReceiveRefreshToken
                }
            });
        }

        /// <summary>
        /// This function validates if the redirect Uri is part of allowed redirect Uri list for the client
        /// </summary>
        /// <param name="context">It contains the request parameters</param>
        /// <returns>Task</returns>
        private Task ValidateClientRedirectUri(OAuthValidateClientRedirectUriContext context)
        {
            // Any exception in this block ends in the same invalid_client rejection as an
            // unmatched URI. That includes a client id that is not a GUID and a redirect URI that
            // is not absolute.
            try
            {
                Guid clientId = Guid.Parse(context.ClientId);
                LogExtension.LogInfo(string.Empty, "Validating Redirect URI for content.ClientId: " + context.ClientId + ", Parsed Guid: " + clientId, MethodBase.GetCurrentMethod(), CustomErrorCodes.IOP_679);
                
                // Only the scheme, host and port of the redirect URI are compared, so any path or
                // query under an allowed origin passes. The tenant domains below are reduced the
                // same way.
                string redirectUri = new Uri(context.RedirectUri).GetLeftPart(UriPartial.Authority);

                List<string> urlList = new AccountModel().GetUrlList(CloudAppConfig.InternalAppDomains);
                // The internal application is accepted when its redirect origin appears in the
                // configured internal domain list. This list lookup is case-sensitive, unlike the
                // tenant comparison below.
                if (clientId == Guid.Parse(CloudAppConfig.InternalAppClientId) && urlList.Contains(redirectUri.TrimEnd('/')))
                {
                    context.Validated();
                }
                else
                {
                    // Any other client id is treated as a tenant id. A null tenant or tenant
                    // record throws on the next lines and ends in the catch block's rejection.
                    TenantInfo tenant = new TenantInformationManagement().GetTenantDetails(clientId);
                    string appDns = string.IsNullOrWhiteSpace(tenant.Tenant.DNS) ? string.Empty : new Uri(tenant.Tenant.DNS).GetLeftPart(UriPartial.Authority);
                    string customDns = string.IsNullOrWhiteSpace(tenant.Tenant.CustomDomain) ? string.Empty : new Uri(tenant.Tenant.CustomDomain).GetLeftPart(UriPartial.Authority);
                    // A tenant without a DNS value is always rejected, even when its custom domain
                    // matches. With a DNS set, the redirect origin may equal either the DNS or the
                    // custom domain, ignoring case.
                    if (!string.IsNullOrWhiteSpace(appDns) &&
                        (string.Equals(redirectUri.TrimEnd('/'), appDns.TrimEnd('/'), StringComparison.OrdinalIgnoreCase) || string.Equals(redirectUri.TrimEnd('/'), customDns.TrimEnd('/'), StringComparison.OrdinalIgnoreCase)))
                    {
                        context.Validated();
                        LogExtension.LogInfo(string.Empty, "Validated Redirect Uri for client: " + clientId, MethodBase.GetCurrentMethod(), CustomErrorCodes.IOP_680);
                    }
                    else
                    {
                        context.SetError("invalid_client", "Invalid redirect URI");
                        context.Rejected();
                        LogExtension.LogInfo(string.Empty, "Rejected Client Redirect Uri for client: " + clientId, MethodBase.GetCurrentMethod(), CustomErrorCodes.IOP_681);
                    }
                }
            }
            catch (Exception ex)
            {
                context.SetError("invalid_client", "Invalid redirect URI");
                context.Rejected();
                LogExtension.LogError(string.Empty, "Error in validating client redirect Uri", ex, MethodBase.GetCurrentMethod(), CustomErrorCodes.IOP_682);
            }
            // The outcome is carried by Validated or Rejected on the context, not by the
            // already-completed task that is returned.
            return Task.FromResult(0);
        }

        /// <summary>
        /// This function validates the client id and client secret against the values available in the database
        /// </summary>
        /// <param name="context">It contains the request parameters</param>
        /// <returns>Task</returns>
        private Task ValidateClientAuthentication(OAuthValidateClientAuthenticationContext context)
        {

            try
            {
                // Credentials are read from the Basic authorization header first and from the form
                // body otherwise. When neither supplies them, the context is left neither
                // validated nor rejected.
                if (context.TryGetBasicCredentials(out string clientID, out string clientSecret) || context.TryGetFormCredentials(out clientID, out clientSecret))
                {
                    // The internal application is checked against the configured id and secret by
                    // exact string comparison, before any tenant lookup.
                    if (clientID == CloudAppConfig.InternalAppClientId && clientSecret == CloudAppConfig.InternalAppClientSecret)
                    {
                        context.Validated();
                    }
                    else
                    {
                        // For tenant clients the id must parse as a GUID. A malformed id throws
                        // and is reported as server_error rather than invalid_client.
                        TenantInfo tenant = new TenantInformationManagement().GetTenantDetails(Guid.Parse(clientID));
                        // A missing tenant, or a tenant without a stored secret, is rejected. This
                        // way a null stored secret can never match a null presented secret.
                        if (tenant?.ClientSecret != null && clientSecret == tenant.ClientSecret)
                        {
                            context.Validated();
                            LogExtension.LogInfo(string.Empty, "Validated Authentication for Client: " + clientID, MethodBase.GetCurrentMethod(), CustomErrorCodes.IOP_683);
                        }
                        else
                        {
                            context.SetError("invalid_client", "Client credentials are invalid.");
                            context.Rejected();
                            LogExtension.LogInfo(string.Empty, "Rejected Authentication for Client: " + clientID, MethodBase.GetCurrentMethod(), CustomErrorCodes.IOP_684);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogExtension.LogError(string.Empty, "Error in validating client authentication", ex, MethodBase.GetCurrentMethod(), CustomErrorCodes.IOP_685);
                context.SetError("server_error");
                context.Rejected();
            }
            return Task.FromResult(0);
        }

        /// <summary>
        /// This function creates an authentication code for the OAuth request and adds the tokens into the Database
        /// </summary>
        /// <param name="context">It contains the OAuth request parameters</param>
        private void CreateAuthenticationCode(AuthenticationTokenCreateContext context)
        {
            try
            {
                LogExtension.LogInfo(string.Empty, "Create Authentication code", MethodBase.GetCurrentMethod(), CustomErrorCodes.IOP_686);
                // The code is two GUIDs in compact form, giving 64 lowercase hex characters. It is
                // set on the context before storage because it keys the database row.
                context.SetToken(Guid.NewGuid().ToString("n") + Guid.NewGuid().ToString("n"));
                // Each row maps the code to its serialized ticket and a UTC timestamp.
                // ReceiveAuthenticationCode later finds the ticket by this code.
                var columnValue = new Dictionary<string, object>
                {
                    { DB_OAuthToken.Token, context.Token }, { DB_OAuthToken.Ticket, context.SerializeTicket() }, { DB_OAuthToken.ModifiedDate, DateTime.UtcNow }
                };
                if (!GlobalAppSettings.DataProvider.ExecuteNonQuery(GlobalAppSettings.QueryBuilder.AddToTable(DB_OAuthToken.DB_TableName, columnValue)).Status)
                {
                    // A code that was not stored could never be redeemed: the client gets an error instead.
                    context.SetToken(string.Empty);
                    return;
                }
                LogExtension.LogInfo(string.Empty, "Created Token and Added in DB", MethodBase.GetCurrentMethod(), CustomErrorCodes.IOP_687);
            }
            catch (Exception ex)
            {
                LogExtension.LogError(string.Empty, "Error in creating authentication code", ex, MethodBase.GetCurrentMethod(), CustomErrorCodes.IOP_688);
            }
        }

        /// <summary>
        /// This function recieves the authentication code and validates the provided data in database.
        /// </summary>
        /// <param name="context">It contains the OAuth request parameters along with authentication code</param>
        private void ReceiveAuthenticationCode(AuthenticationTokenReceiveContext context)
        {
            try
            {
                LogExtension.LogInfo(string.Empty, "Receive authenticaion code", MethodBase.GetCurrentMethod(), CustomErrorCodes.IOP_689);
                // Stays empty unless a stored row for the presented code has a ticket. While it is
                // empty, no ticket is set on the context.
                string protectedTicket = string.Empty;
                // Selects all columns of rows whose token equals the presented code; only the
                // first row's ticket is used.
                List<ConditionColumn> conditions = new List<ConditionColumn>
                {
                    new ConditionColumn() { TableName = DB_OAuthToken.DB_TableName, ColumnName = DB_OAuthToken.Token, Value = context.Token, Condition = Condition.Equal }
                };
                List<SelectedColumn> columns = new List<SelectedColumn>
                {
                    new SelectedColumn() { TableName = DB_OAuthToken.DB_TableName, ColumnName = "*" }
                };
                Result result = GlobalAppSettings.DataProvider.ExecuteReaderQuery(GlobalAppSettings.QueryBuilder.SelectRecordsFromTable(DB_OAuthToken.DB_TableName, columns, conditions));
                // A failed query leaves the context without a ticket, the same result as an
                // unknown code.
                if (result.Status)
                {
                    protectedTicket = result
                        .DataTable.AsEnumerable()
                        .Select(row => new OAuthToken
                        {
                            Token = row.Field<string>(DB_OAuthToken.Token),
                            Ticket = row.Field<string>(DB_OAuthToken.Ticket)
                        })
                        .FirstOrDefault()
                        ?.Ticket;
                    if (!string.IsNullOrEmpty(protectedTicket))
                    {
                        LogExtension.LogInfo(string.Empty, "Start Deserializing Token", MethodBase.GetCurrentMethod(), CustomErrorCodes.IOP_690);
                        // Restores the ticket stored by CreateAuthenticationCode, which gives the
                        // token endpoint the identity and properties behind the code.
                        context.DeserializeTicket(protectedTicket);
                        LogExtension.LogInfo(string.Empty, "Validated Token ", MethodBase.GetCurrentMethod(), CustomErrorCodes.IOP_691);
                        // The row is deleted on a background task that is not awaited, so later
                        // lookups of this code find no ticket. Single quotes in the code are
                        // doubled before it is placed in the statement. The next log line runs
                        // whether or not the delete has finished.
                        Task.Factory.StartNew(() => GlobalAppSettings.DataProvider.ExecuteNonQuery("DELETE FROM " + DB_OAuthToken.DB_TableName + " WHERE " + DB_OAuthToken.Token + " = '" + context.Token?.Replace("'", "''") + "'; "));
                        LogExtension.LogInfo(string.Empty, "Deleted Token", MethodBase.GetCurrentMethod(), CustomErrorCodes.IOP_692);
                    }
                    else
                    {
                        LogExtension.LogInfo(string.Empty, "Invalid Token", MethodBase.GetCurrentMethod(), CustomErrorCodes.IOP_693);
                    }
                }
            }
            catch (Exception ex)
            {
                LogExtension.LogError(string.Empty, "Error in Received authentication code", ex, MethodBase.GetCurrentMethod(), CustomErrorCodes.IOP_694);
            }
        }

        /// <summary>
        /// This function creates a refresh token on the context of the OAuth request.
        /// </summary>
        /// <param name="context">It contains the OAuth request parameters</param>
        private void CreateRefreshToken(AuthenticationTokenCreateContext context)
        {
            LogExtension.LogInfo(string.Empty, "Created refresh token", MethodBase.GetCurrentMethod(), CustomErrorCodes.IOP_695);
            // The refresh token is the serialized ticket itself, so nothing is stored in the
            // database and ReceiveRefreshToken needs no lookup.
            context.SetToken(context.SerializeTicket());
        }

        /// <summary>
        /// This function validates the refresh token on the context of the OAuth request
        /// </summary>
        /// <param name="context">It contains the OAuth request parameters</param>
        private void ReceiveRefreshToken(AuthenticationTokenReceiveContext context)
        {
            // Rebuilds the ticket directly from the presented refresh token, reversing
            // CreateRefreshToken.
            context.DeserializeTicket(context.Token);
        }

        /// <summary>
        /// Configuration method to configure the OAuth authentication
        /// </summary>
        /// <param name="app">Instance of the OWIN app builder receiving from the Startup class method</param>
        public void Configuration(IAppBuilder app)
        {
            // External providers registered below sign users in with the ExternalCookie type
            // unless they set their own.
            app.Properties["Microsoft.Owin.Security.Constants.DefaultSignInAsAuthenticationType"] = "ExternalCookie";

            // Passive, so this cookie is read only when ExternalCookie authentication is requested
            // explicitly.
            app.UseCookieAuthentication(new CookieAuthenticationOptions
            {
                AuthenticationType = "ExternalCookie",
                AuthenticationMode = Microsoft.Owin.Security.AuthenticationMode.Passive,
            });


            // If loading fails, the default-constructed settings stay in place and decide the SAML
            // check below.
            SAMLSettings samlSettings = new SAMLSettings();
            try
            {
                samlSettings = new SystemManagement().GetSAMLSettings();
            }
            catch(Exception ex)
            {
                LogExtension.LogError(string.Empty, "Error in getting SAML Settings", ex, MethodBase.GetCurrentMethod(), CustomErrorCodes.IOP_698);
            }

            // The Azure AD provider is registered on a self-hosted install only when SAML is
            // enabled, and on a cloud-hosted install regardless of SAML.
            if ((samlSettings != null && samlSettings.IsEnabled) || !CloudAppConfig.IsSelfHosted)
            {
                string appId = string.Empty;

                // Self-hosted installs use the application id from the SAML settings; cloud-hosted
                // installs use the ida:ClientId app setting.
                if (CloudAppConfig.IsSelfHosted)
                {
                    appId = samlSettings.ApplicationId;
                }
                else
                {
                    appId = ConfigurationManager.AppSettings["ida:ClientId"];
                }

                app.UseOpenIdConnectAuthentication(
                     new OpenIdConnectAuthenticationOptions
                     {
                         // The `Authority` represents the identity provider with which we want to integrate.
                         ClientId = appId,
                         Authority = authority,
                         AuthenticationType = "Azure ADFS",
                         Caption = "Azure ADFS",
                         TokenValidationParameters = new TokenValidationParameters
                         {
                             ValidateIssuer = false
                         },
                         Notifications = new OpenIdConnectAuthenticationNotifications
                         {
                             RedirectToIdentityProvider = context =>
                             {
                                 // This ensures that the address used for sign in is picked up dynamically from the request.
                                 var appBaseUrl = context.Request.Scheme + "://" + context.Request.Host + context.Request.PathBase;
                                 context.ProtocolMessage.RedirectUri = appBaseUrl;
                                 // When the challenge that started this redirect carried a
                                 // login_hint property, it is forwarded so the provider can
                                 // prefill the user's email.
                                 if (context.OwinContext.Authentication.AuthenticationResponseChallenge != null)
                                 {
                                     IDictionary<string, string> dictionary = context.OwinContext.Authentication.AuthenticationResponseChallenge.Properties.Dictionary;
                                     if (dictionary.ContainsKey("login_hint"))
                                     {
                                         string email = dictionary["login_hint"];
                                         context.ProtocolMessage.LoginHint = email;
                                     }
                                 }
                                 return Task.FromResult(0);
                             }
                         }
                     });
            }

            // Registers the custom OAuth middleware under the provider name Default, with all
            // other options at their defaults.
            app.UseCustomOAuthAuthentication("Default");

            // Use customoidc auth for DB settings
            AuthSettings authSettings = new AuthSettings();
            // If loading fails, the default-constructed settings stay in place for the authority
            // check below.
            try
            {
                authSettings = new AuthenticationManagement().GetAuthSettingsForOIDCStartup();
            }
            catch (Exception ex)
            {
                LogExtension.LogError(string.Empty, "Error in getting OAuth Settings", ex, MethodBase.GetCurrentMethod(), CustomErrorCodes.IOP_699);
            }
            // The database-configured provider is added only when an authority is set. Its
            // callback is the actual base URL plus /signin-oidc, and it asks for an id_token
            // alone.
            if (authSettings != null && authSettings.OIDCAuthSettings != null && !string.IsNullOrWhiteSpace(authSettings.OIDCAuthSettings.Authority))
            {
                OpenIdConnectAuthenticationOptions customOidc = new OpenIdConnectAuthenticationOptions()
                {
                    Authority = authSettings.OIDCAuthSettings.Authority,
                    ClientId = authSettings.OIDCAuthSettings.ClientId,
                    ClientSecret = authSettings.OIDCAuthSettings.ClientSecret,
                    RedirectUri = GlobalAppSettings.SystemSettings.ActualBaseUrl + "/signin-oidc",
                    ResponseType = "id_token",
                    AuthenticationType = "OpenIdConnect",
                    Caption = "OpenIdConnect",
                    Scope = "openid profile email",
                };

                app.UseCustomOpenIdAuthentication(customOidc);
            }

            // Runs last, so the application cookie and the authorization server are added to the
            // pipeline after the external providers.
            ConfigureAuth(app);
        }
    }
}
