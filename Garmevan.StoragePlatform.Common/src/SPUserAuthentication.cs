using System;
using System.IO;
using System.Security.Principal;
using System.Text;
using System.Threading;
using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.StoragePlatform.Common.Exceptions;
using NLog;
using Renvinex.Utilities;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Exceptions;
using Renvinex.Utilities.Strings;
using Garmevan.StoragePlatform.Common.Properties;

namespace Garmevan.StoragePlatform.Common
{
    public class SPUserAuthentication : ISPUserAuthentication
    {
        private static readonly Encoding Iso8859dash1 = Encoding.GetEncoding("iso-8859-1");
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Provide authentication for the supplied call context.
        /// </summary>
        /// <param name="callContext">An existing CallContext from which details of the authentication must be supplied.</param>
        /// <returns>True when authentication succeeded</returns>
        public bool Authenticate(CallContext callContext)
        {
            if (ValidateSession(callContext))
            {
                return true;
            }

            ResetContextAdminProperties(callContext);

            if (callContext.Response == null)
            {
                logger.Debug("Null response");
                return false;
            }

            callContext.Response.StatusCode = 401; //assume authentication required to start with

            if (callContext.Request == null)
            {
                logger.Debug("Null request");
                return false;
            }

            if (callContext.Request.UserName == null)
            {
                logger.Debug("Null user name");
                return false;
            }

            if (callContext.Request.Password == null && !callContext.IsTenantOrBearerUser)
            {
                logger.Debug("Null password");
                return false;
            }

            try
            {
                string msg = "Unknown username or incorrect password";
                callContext.UserName = callContext.Request.UserName;
                callContext.Password = callContext.Request.Password;
                bool authenticated = TryAuthentication(callContext, callContext.UserName, callContext.Password ?? string.Empty, ref msg);
                //also allow authentication with the password supplied in the authorization header (as opposed to the URL-encoded password)

                bool hasBearerToken = callContext.Session?.HasBearerToken ?? false; //if the session has already succeeded authentication with a bearer token, don't attempt another one

                if (!authenticated && !hasBearerToken && callContext.Request.AuthorizationHeaderBytes != null)
                {
                    //data is in iso-8859-1, not UTF-8
                    string authorizationHeader = Iso8859dash1.GetString(callContext.Request.AuthorizationHeaderBytes);
                    string[] creds = authorizationHeader.Split(new[] { ':' }, 2);
                    if (creds.Length > 1 && !(callContext.Request.Password ?? string.Empty).Equals(creds[1])) //once we have already tried the password, don't do it again
                    {
                        authenticated = TryAuthentication(callContext, callContext.UserName, creds[1], ref msg);
                        if (authenticated)
                        {
                            callContext.Password = creds[1];
                        }
                    }
                }

                if (!authenticated)
                {
                    if (msg != null)
                        logger.Warn("{0}: UserName ({1}@{2}) - {3}", GetType().Name, callContext.UserName,
                            callContext.RemoteAddress, msg);
                }
                else if (callContext.Response.StatusCode == 401)
                {
                    callContext.Response.StatusCode = 200;
                }

                GenericIdentity userIdentity = new GenericIdentity(callContext.UserName);
                Thread.CurrentPrincipal = new GenericPrincipal(userIdentity, callContext.Roles);
                
                callContext.Populated = true;

                return authenticated;
            }
            catch (ClassicLoginWithTenantUserException)
            {
                throw;
            }
            catch (ImsSessionExpiredException)
            {
                throw;
            }
            catch (ImsTokenRefreshFailedException)
            {
                throw;
            }
            catch (InvalidDataException)
            {
                throw;
            }
            catch (Exception exc) // handling of possible errors.
            {
                logger.Debug(exc, "{0} while authenticating: {1}", exc.GetType().Name, exc.Message);
                return false;
            }
        }

        protected void ResetContextAdminProperties(CallContext callContext)
        {
            callContext.Admin = false;
            callContext.GroupAdmin = false;
            callContext.AdminBackupGroup = null;
            callContext.StorageAdmin = false;
            callContext.TenantOwner = false;
        }


        /// <summary>
        /// Validates if the session associated to the session identifier has already been authenticated and does not need to authenticate again.
        /// </summary>
        /// <param name="callContext">The call context that has a session associated with it already.</param>
        /// <returns>True when the session has already been authenticated and is still valid; else False.</returns>
        protected virtual bool ValidateSession(CallContext callContext)
        {
            if (callContext.Session != null && callContext.Session.Authenticated)
            {
                if (callContext.Request.UserName != callContext.Session.UserName || callContext.UserName != callContext.Session.UserName)
                {
                    callContext.Session.Authenticated = false;
                }
                else
                {
                    if (callContext.Populated)
                    {
                        //the last access was less than 65s ago
                        if ((DateTime.UtcNow - callContext.Session.LastAccessed).TotalSeconds < 65)
                        {
                            return true;
                        }
                    }
                    callContext.Session.Authenticated = false;
                }
            }

            return false; //this requires new authentication
        }


        protected virtual bool TryAuthentication(CallContext callContext, string userName, string password, ref string errorMsg)
        {
            if (!(userName.SameText("admin") && password == Globals.BaseSettings.AdminPass))
            {
                logger.Warn(Resources.SPUserAuthentication_User_x_y, userName, callContext.RemoteAddress, Resources.Unknown_Username_or_Incorrect_Password);
                return false;
            }

            if (!callContext.SecureConnection)
            {
                logger.Warn("Requests that are authenticated with the ADMIN account require a secure channel");
                return false;
            }

           callContext.Admin = true;

            return true;
        }
    }
}
