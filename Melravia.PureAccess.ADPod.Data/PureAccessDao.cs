/*
 * Sends directory groups, fields and user lists to a remote REST server with RestSharp and keeps
 * the connection authenticated. At construction it reads the server's version page to choose
 * between two schemes. Basic authentication is applied by a fresh RestClient built for each call.
 * Cookie login stores a username and token cookie in public fields, and GenerateRequest attaches
 * them to each request it builds. In cookie mode the constructor must log in successfully or
 * throw, and a timer then repeats the login every five minutes. Each endpoint method runs
 * GenerateRequest, ExecuteRequest and IsResponseSuccess in that order, and throws on failure, most
 * with the response body appended.
 */
using System;
using System.Collections.Generic;
using System.Data;
using HtmlAgilityPack;
using System.Linq;
using System.Net;
using System.Timers;
using Melravia.PureAccess.ADPod.Common;
using Melravia.PureAccess.ADPod.Common.Exceptions;
using Melravia.PureAccess.ADPod.Entity.PureAccess;
using RestSharp;
using RestSharp.Authenticators;

namespace Melravia.PureAccess.ADPod.Data
{
    public class PureAccessDao : IPureAccessDao
    {
        /// <summary>
        /// Source of the server URL, username and password. These are read from LocalConfig on
        /// every use rather than copied, so later config changes reach the next client that gets
        /// built.
        /// </summary>
        private readonly ILocalConfigDao localConfigDao;

        /// <summary>
        /// 300000 ms = 5 minutes, the interval between cookie logins.
        /// </summary>
        private const int FIVE_MINUTES = 300000;
        /// <summary>
        /// 600000 ms = 10 minutes, used both as the per-request timeout and as the client timeout.
        /// </summary>
        private const int REQUEST_TIMEOUT = 600000;

        /// <summary>
        /// if true, we are using pure access 2.12 or later and using basic authenitcation.  If false, we are using
        /// pure access 2.11 or earlier and using JWT authentication.
        /// </summary>
        public bool UseBasicAuth { get; set; }

        //username and token cookie to use when we are using JwtAuth auth.
        public string usernameCookie = "";
        /// <summary>
        /// Both cookie fields start empty and are overwritten only by a successful
        /// SetRequestTokens, including calls from the timer's thread. GenerateRequest reads
        /// whatever values they hold when a request is built.
        /// </summary>
        public string authenticationCookie = "";

        public PureAccessDao(ILocalConfigDao localConfigDao)
        {
            // Must be assigned first, because getUseBasicAuth and SetRequestTokens read the URL
            // and credentials through it.
            this.localConfigDao = localConfigDao;

            // The scheme is decided once, by a network call made while the object is being
            // constructed.
            UseBasicAuth = getUseBasicAuth();

            if (!UseBasicAuth)
            {
                //try and authenticate using JWT to test the username and password.
                AuthenticationResult authResult = SetRequestTokens();
                // A failed first login aborts construction, so no instance exists without usable
                // cookies in cookie mode.
                if (!authResult.Success)
                {
                    throw new Exception("Pure Access JWT Authentiation Failed");
                }

                //re-authenticate every 5 minutes because JwtAuth tokens expire quickly.  BasicAuth does not need
                //this and actually will not work if we dont have valid user credentials in AD POD after re-authenticating.
                SetReAuthTimer();
            }
        }

        /// <summary>
        /// Returns true for basic authentication when the major version is above 2, or is 2 with a
        /// minor version above 11. The comparison is numeric, so "2.9" gives JWT even though it
        /// sorts after "2.12" as text.
        /// </summary>
        public bool getUseBasicAuth()
        {
            // ServicePointManager is process-wide, so this also forces TLS 1.2 for the WebClient
            // download below and for every other connection in the process.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            try
            {
                //see if the version is > 2.11.  If it is, then it has basic auth and if 2.11 or earlier, it uses JwtAuth
                WebClient wc = new WebClient();
                var versionNumberHtml = wc.DownloadString(localConfigDao.LocalConfig.PAUrl + "/version.jsp");

                var htmlDoc = new HtmlDocument();
                htmlDoc.LoadHtml(versionNumberHtml);
                var nodes = htmlDoc.DocumentNode.SelectNodes("//p");
                // Takes the text of the first p element and strips the label, so "Version: 2.12.1"
                // becomes "2.12.1" and then splits into "2", "12", "1".
                var fullVersionNumber = nodes[0].InnerText.Replace("Version:", "").Trim();

                //do the version check
                var versions = fullVersionNumber.Split('.');

                //NOTE: 2.12 was the version we updated to Spring BASIC auth.

                //if this is greater than 2.  it must be using Basic Auth.  See version.jsp
                if (Convert.ToInt32(versions[0]) > 2)
                {
                    LogUtil.Error("Version is greater than 2.11.  Using Basic Auth");
                    // For example "3" or "3.0" returns here; versions[1] is never read.
                    return true;
                }


                //if the first digit is 2and the second digit is greater than 11 or this is greater than 2.11, it must be using Basic Auth
                if( (Convert.ToInt32(versions[0]) == 2) &&
                    (Convert.ToInt32(versions[1]) > 11))
                {
                    LogUtil.Error("Version is greater than 2.11.  Using Basic Auth");
                    // For example "2.12.1" reaches here: 2 == 2 and 12 > 11.
                    return true;
                }

                LogUtil.Error("Version is less than 2.12.  Using JWT Auth");
                return false;
            }
            catch (Exception)
            {
                // Any failure falls back to JWT. This includes a download error, a page with no p
                // element (SelectNodes then returns null), non-numeric parts, or "2" with no minor
                // part.
                LogUtil.Error("Error occurred while getting the version of Pure Access.  Using JWT Auth for backwards compatibility.");
                return false;
            }
        }

        public IRestResponse UpdateGroups()
        {
            // Sent as the form parameter update=true on the POST.
            var parameters = new Dictionary<string, string> { { "update", "true" } };

            var request = GenerateRequest("/updateADGroups", parameters, Method.POST);
            //need JWT cookies
            request = AddAuthenticationTokens(request, usernameCookie, authenticationCookie);

            // In basic mode AddAuthenticationTokens left the request unchanged; the credentials
            // come from the client's authenticator in BuildClient.
            var response = ExecuteRequest(request);

            if (!IsResponseSuccess(response))
            {
                // Raised as AuthException, carrying the response body and any transport exception,
                // so callers can tell it apart from the plain Exception most other calls throw.
                throw new AuthException("Error updating groups" + response.Content, response.ErrorException);
            }

            return response;
        }

        public IRestResponse UpdateFields()
        {
            var parameters = new Dictionary<string, string> { { "update", "true" } };

            var request = GenerateRequest("/updateADFields", parameters, Method.POST);
            //need JWT cookies
            request = AddAuthenticationTokens(request, usernameCookie, authenticationCookie);

            var response = ExecuteRequest(request);

            if (!IsResponseSuccess(response))
            {
                throw new Exception("Error updating fields" + response.Content, response.ErrorException);
            }

            return response;
        }

        public IRestResponse UpdateConfig()
        {
            var parameters = new Dictionary<string, string> { { "update", "true" } };

            // Only the cookies GenerateRequest adds in JWT mode accompany this request; there is
            // no AddAuthenticationTokens step.
            var request = GenerateRequest("/updateADConfig", parameters, Method.POST);
            var response = ExecuteRequest(request);

            if (!IsResponseSuccess(response))
            {
                throw new Exception("Error updating config" + response.Content, response.ErrorException);
            }

            return response;
        }

        public IRestResponse GetTenant()
        {
            var request = GenerateRequest("/getTenantForUser", Method.GET);

            // The configured login name identifies the tenant. On a GET, RestSharp sends this
            // parameter in the query string.
            request.AddParameter("username", localConfigDao.LocalConfig.PAUsername);

            var response = ExecuteRequest(request);

            if (!IsResponseSuccess(response))
            {
                throw new Exception("Error getting tenant" + response.Content, response.ErrorException);
            }

            return response;
        }

        public IRestResponse GetADConfiguration(long tenantId)
        {
            // The tenant id travels as a string form field, e.g. 42 becomes "42".
            var parameters = new Dictionary<string, string> { { "tenantId", tenantId.ToString() } };
            var request = GenerateRequest("/getADConfigurationByTenantId", parameters, Method.POST);

            var response = ExecuteRequest(request);

            if (!IsResponseSuccess(response))
            {
                throw new Exception("Error getting AD configuration for tenant" + response.Content, response.ErrorException);
            }

            return response;
        }

        public IRestResponse SendUsersPartialSync(string userListJson, long tenantId)
        {
            // The JSON list is posted as a form field as it is, with no chunking here.
            var parameters = new Dictionary<string, string> { { "users", userListJson }, { "tenantId", tenantId.ToString() } };
            var request = GenerateRequest("/doADPartialSync", parameters, Method.POST);

            var response = ExecuteRequest(request);

            if (!IsResponseSuccess(response))
            {
                throw new Exception("Error performing the partial sync" + response.Content, response.ErrorException);
            }

            return response;
        }

        public IRestResponse SendUsersInitialFullSync(string userListJson, long tenantId, bool isFullSyncComplete)
        {
            // bool.ToString gives "True" or "False", so ToLower yields "true" or "false" for the
            // server.
            var parameters = new Dictionary<string, string> { { "users", userListJson },
                { "tenantId", tenantId.ToString() }, {"isFullSyncComplete", isFullSyncComplete.ToString().ToLower() } };
            var request = GenerateRequest("/doADFullSyncChunk", parameters, Method.POST);

            var response = ExecuteRequest(request);

            if (!IsResponseSuccess(response))
            {
                throw new Exception("Error performing the initial full sync: " + response.Content, response.ErrorException);
            }

            return response;
        }


        public IRestResponse SaveAdGroups(string groups, long tenantId, bool isFirstGroupChunk)
        {
            // Encoded the same way, e.g. true becomes "true", to mark the first chunk of a
            // multi-chunk group upload.
            var parameters = new Dictionary<string, string> { { "groups", groups },
                { "tenantId", tenantId.ToString() }, {"isFirstGroupChunk", isFirstGroupChunk.ToString().ToLower() }};
            var request = GenerateRequest("/saveADGroups", parameters, Method.POST);

            var response = ExecuteRequest(request);

            if (!IsResponseSuccess(response))
            {
                throw new Exception("Error saving AD Groups" + response.Content, response.ErrorException);
            }

            return response;
        }

        public IRestResponse SaveADFields(string fields, long tenantId)
        {
            var parameters = new Dictionary<string, string> { { "fields", fields },
                                                              {"tenantId", tenantId.ToString() }
            };
            var request = GenerateRequest("/saveADFields", parameters, Method.POST);

            var response = ExecuteRequest(request);

            if (!IsResponseSuccess(response))
            {
                throw new Exception("Error saving AD fields" + response.Content, response.ErrorException);
            }

            return response;
        }

        public IRestResponse SaveADGroupFields(string fields)
        {
            var request = GenerateRequest("/saveADGroupFields", Method.POST);

            // Unlike the other save calls, no tenant id is sent.
            request.AddParameter("fields", fields);

            var response = ExecuteRequest(request);

            if (!IsResponseSuccess(response))
            {
                // Failure surfaces as System.Data.SyntaxErrorException, so callers catching by
                // type must handle it separately.
                throw new SyntaxErrorException("Error saving ad group fields" + response.Content, response.ErrorException);
            }

            return response;
        }

        public IRestResponse GetFieldMapping(long tenantId)
        {
            var request = GenerateRequest("/getADFieldMapping", Method.GET);
            // The long goes straight in as the parameter value and, on a GET, ends up in the query
            // string.
            request.AddParameter("tenantId", tenantId);

            var response = ExecuteRequest(request);

            if (!IsResponseSuccess(response))
            {
                throw new Exception("Error getting field mapping" + response.Content, response.ErrorException);
            }

            return response;
        }

        public IRestResponse GetGroupMapping(long tenantId)
        {

            var request = GenerateRequest("/getADGroupMapping", Method.GET);
            request.AddParameter("tenantId", tenantId);

            var response = ExecuteRequest(request);

            if (!IsResponseSuccess(response))
            {
                throw new Exception("Error getting group mapping" + response.Content, response.ErrorException);
            }

            return response;
        }

        /// <summary>
        /// Logs in with the configured username and password and parses the session cookies from
        /// the Set-Cookie header. It updates the shared cookie fields only on success.
        /// </summary>
        public AuthenticationResult SetRequestTokens()
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            var request = new RestRequest();

            request.AddParameter("username", localConfigDao.LocalConfig.PAUsername);
            request.AddParameter("pwd", localConfigDao.LocalConfig.PAPassword);
            request.Resource = "/login";
            request.Method = Method.POST;

            // A bare client is used rather than BuildClient, so no basic authenticator and no old
            // cookies are sent with the login.
            var authClient = new RestClient();
            authClient.BaseUrl = new Uri(localConfigDao.LocalConfig.PAUrl);

            var response = authClient.Execute(request);

            if (!IsResponseSuccess(response))
            {
                LogUtil.Error("Authentication failed: " + response.Content);
                // Each failure path returns empty values but leaves usernameCookie and
                // authenticationCookie as they were, so a failed refresh keeps the previous
                // cookies in use.
                return new AuthenticationResult { Success = false, Token = string.Empty, UserCookie = string.Empty };
            }

            // Only the first header named Set-Cookie is examined; Find returns null when there is
            // none.
            var setCookieHeader = response.Headers.ToList().Find(x => x.Name == "Set-Cookie");

            if ((setCookieHeader == null) || ((setCookieHeader.Value).ToString().Equals(string.Empty)))
            {
                LogUtil.Error("Authentication did not return a Set-Cookie: " + response.Content);
                return new AuthenticationResult { Success = false, Token = string.Empty, UserCookie = string.Empty };
            }

            //set the cookies
            string[] cookies = setCookieHeader.Value.ToString().Split(';');

            //Check to make sure the username cookie has been set.  This bug occurred in Pure Access for bad login users.
            var hasUsernameCookie = false;
            var hasTokenCookie = false;
            // Both markers must appear somewhere among the semicolon-separated segments. The
            // username marker is case-sensitive, and the token marker is matched in lower case.
            cookies.ToList().ForEach(ck =>
            {
                if (ck.Contains("username="))
                {
                    hasUsernameCookie = true;
                }

                if (ck.ToLower().Contains("path=/,utoken="))
                {
                    hasTokenCookie = true;
                }

            });

            //this is the bug that happens for "bad login"
            if (!hasUsernameCookie || !hasTokenCookie)
            {
                LogUtil.Error("Authentication did not return a token or username cookie: " + response.Content);
                return new AuthenticationResult { Success = false, Token = string.Empty, UserCookie = string.Empty };
            }

            // Extraction assumes the username is in the first segment and the token in the second.
            // For "username=u1;Path=/,utoken=t1;Path=/" the segments are "username=u1",
            // "Path=/,utoken=t1" and "Path=/", so this yields "u1".
            usernameCookie = cookies[0].Replace("username=", string.Empty).Replace(";Path=/", string.Empty).Replace(";path=/", string.Empty);

            // With the same header, "Path=/,utoken=t1" becomes "t1"; the lower-case prefix replace
            // covers servers that send "path=".
            authenticationCookie = cookies[1].Replace("Path=/,utoken=", string.Empty).Replace(";Path=/", string.Empty).Replace("path=/,utoken=", string.Empty).Replace(";Path=/", string.Empty);

            // The raw response is returned only on success.
            return new AuthenticationResult { Success = true, Token = authenticationCookie, UserCookie = usernameCookie, Response = response };
        }

        /// <summary>
        /// Overload for endpoints whose parameters are added afterwards with AddParameter.
        /// </summary>
        private RestRequest GenerateRequest(string restEndpoint, Method method)
        {
            return GenerateRequest(restEndpoint, null, method);
        }

        /// <summary>
        /// Builds the request without sending it. It attaches the current cookies in JWT mode, sets
        /// the 10-minute timeout and copies each dictionary entry as a parameter.
        /// </summary>
        public RestRequest GenerateRequest(string restEndPoint, Dictionary<string, string> parameters, Method method)
        {
            var request = new RestRequest();

            request.Resource = restEndPoint;
            request.Method = method;

            // Cookie values are captured now, so a request built before a timer refresh still
            // carries the older token.
            if (!UseBasicAuth)
            {
                //this means we are using JwtAuth instead of BasicAuth so we need to pass the cookies
                request.AddCookie("username", usernameCookie);
                request.AddCookie("utoken", authenticationCookie);
            }

            request.Timeout = REQUEST_TIMEOUT;//10 minutes. in case the first full sync takes a long time.

            // A null dictionary is allowed and adds no parameters.
            if (parameters != null)
            {
                foreach (KeyValuePair<string, string> parameter in parameters)
                {
                    request.AddParameter(parameter.Key, parameter.Value);
                }
            }
            return request;
        }

        public IRestResponse SendMessageToPureAccess(string message)
        {
            var parameters = new Dictionary<string, string> { { "message", message } };

            var request = GenerateRequest("/postADMessage", parameters, Method.POST);

            //need JWT cookies
            request = AddAuthenticationTokens(request, usernameCookie, authenticationCookie);

            var response = ExecuteRequest(request);

            if (!IsResponseSuccess(response))
            {
                // Unlike most methods, the response body is not included in this message.
                throw new AuthException("Error sending message to PureAccess", response.ErrorException);
            }

            return response;
        }

        private bool IsResponseSuccess(IRestResponse response)
        {
            // A call counts as successful when there is no transport exception, the status is 2xx
            // and the body does not contain the exact text "success":false. A null Content would
            // throw here.
            return response.ErrorException == null && response.IsSuccessful && !response.Content.Contains("\"success\":false");

        }

        private void SetReAuthTimer()
        {
            // System.Timers.Timer repeats by default, so it fires every five minutes until the
            // process ends. No reference to it is kept, so nothing in this class stops it.
            var checkAuthTimer = new Timer();
            checkAuthTimer.Elapsed += ReAuthenticate;
            checkAuthTimer.Interval = FIVE_MINUTES;
            checkAuthTimer.Enabled = true;
        }

        /// <summary>
        /// Runs on a thread-pool thread from the timer. The login result is ignored, so a failed
        /// refresh only logs, and the previous cookies stay in place.
        /// </summary>
        private void ReAuthenticate(Object source, ElapsedEventArgs args)
        {
            LogUtil.Info("Re Authentiating");
            // UseBasicAuth is publicly settable, so it is rechecked on each tick. Switching to
            // basic mode stops the logins while the timer keeps firing.
            if (!UseBasicAuth)
            {
                SetRequestTokens();
            }
            LogUtil.Info("Done Re Authenticating");
        }

        private IRestResponse ExecuteRequest(RestRequest request)
        {
            // A new client per call picks up the current URL, credentials and UseBasicAuth value
            // each time.
            return BuildClient().Execute(request);
        }

        private RestClient BuildClient()
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            var client = new RestClient();
            client.BaseUrl = new Uri(localConfigDao.LocalConfig.PAUrl);
            client.Timeout = REQUEST_TIMEOUT;//10 minutes. in case the first full sync takes a long time.

            if (UseBasicAuth)
            {
                // In basic mode every request gets the configured username and password through
                // RestSharp's HTTP basic authenticator.
                client.Authenticator = new HttpBasicAuthenticator(localConfigDao.LocalConfig.PAUsername, localConfigDao.LocalConfig.PAPassword);
            }

            return client;
        }

        /// <summary>
        /// The parameters shadow the fields of the same name. Callers pass those fields, so the
        /// cookies are those current when this method runs.
        /// </summary>
        private RestRequest AddAuthenticationTokens(RestRequest request, string usernameCookie, string tokenCookie)
        {
            if (!UseBasicAuth)
            {
                //if this is JwtAuth and we are using cookies
                request.AddCookie("username", usernameCookie);
                request.AddCookie("utoken", tokenCookie);
            }

            return request;
        }

    }
}
