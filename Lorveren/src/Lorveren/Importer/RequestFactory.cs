/*
 * Builds HTTP POST requests for a certificate-import service. Each public method checks its
 * arguments, fills one private model class whose public fields carry the request data, and hands
 * it to WebRequestExtensions.CreatePostRequest, optionally with session cookies and a user agent.
 * Greeting, DeviceKeyRetrieval and SendImportResult pick one of two model shapes by comparing
 * param.AssetManagementTool with Entrypoint.IsExecNormal. GenerateHashedMAC turns the machine's
 * network adapters into an identifier that the device-key and result requests send as user_id. The
 * static constructor sets TLS 1.2 before any request is built here.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Newtonsoft.Json;

namespace Lorveren.Importer
{
    /// <summary>
    /// The static constructor runs before any member is first used. Assigning SecurityProtocol
    /// replaces the whole process-wide ServicePointManager setting, so other HTTP code in the
    /// process is limited to TLS 1.2 as well.
    /// </summary>
    public static class RequestFactory
    {
        /// <summary>
        /// Initializes the <see cref="RequestFactory"/> class.
        /// </summary>
        static RequestFactory()
        {
            // Set TLS1.2
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

        }

        /// <summary>
        /// The request to upn parameters Client
        /// </summary>
        /// <param name="endpoint">The full path of the end point.</param>
        /// <param name="action">The action.</param>
        /// <param name="authCode">The authentication code.</param>
        /// <param name="cookies">The session cookies.</param>
        /// <param name="errorPath">The error page.</param>
        /// <param name="sessionErrorPath">The session error page.</param>
        /// <returns></returns>
        public static HttpWebRequest DeviceKeyRetrieval4UPN(string endpoint, string action, string authCode, IEnumerable<Cookie> cookies, string errorPath, string sessionErrorPath)
        {
            // Each check here treats an empty string the same as null and throws
            // ArgumentNullException for both. cookies is not checked and goes through as given.
            if (String.IsNullOrEmpty(endpoint) == true)
            {
                throw new ArgumentNullException("endpoint");
            }

            if (String.IsNullOrEmpty(action) == true)
            {
                throw new ArgumentNullException("action");
            }

            if (String.IsNullOrEmpty(authCode) == true)
            {
                throw new ArgumentNullException("authCode");
            }

            if (String.IsNullOrEmpty(errorPath) == true)
            {
                throw new ArgumentNullException("errorPath");
            }

            if (String.IsNullOrEmpty(sessionErrorPath) == true)
            {
                throw new ArgumentNullException("sessionErrorPath");
            }


            // The auth code is sent exactly as typed, with no trimming. The two error paths go
            // with it in the same body.
            var data = new DeviceKeyRetrieval4UPNModel
            {
                action = action,
                auth_code = authCode,
                ERR_PAGE = errorPath,
                ERR_PAGE_SESSION = sessionErrorPath
            };

            // The last argument is null, so this request carries no user agent, unlike Greeting
            // and SendImportResult.
            return WebRequestExtensions.CreatePostRequest(new Uri(endpoint), data, cookies, null);
        }

        /// <summary>
        /// Validates the same way as the other builders, but it also reads the network adapters. It
        /// can therefore throw ArgumentException from GenerateHashedMAC when no adapter qualifies.
        /// </summary>
        public static HttpWebRequest DeviceKeyRetrieval(string endpoint, CertificateIdentifier param, IEnumerable<Cookie> cookies, string userPassword, string pfxPassword, string errorPath, string sessionErrorPath)
        {
            if (String.IsNullOrEmpty(endpoint))
            {
                throw new ArgumentNullException("endpoint");
            }

            if (param == null)
            {
                throw new ArgumentNullException("param");
            }

            if (String.IsNullOrEmpty(userPassword))
            {
                throw new ArgumentNullException("userPassword");
            }

            if (String.IsNullOrEmpty(pfxPassword))
            {
                throw new ArgumentNullException("pfxPassword");
            }

            if (String.IsNullOrEmpty(errorPath) == true)
            {
                throw new ArgumentNullException("errorPath");
            }

            if (String.IsNullOrEmpty(sessionErrorPath) == true)
            {
                throw new ArgumentNullException("sessionErrorPath");
            }

            // Joins the two ids with a slash. For example, CertificateAuthorityId "CA1" and
            // PolicyId "P2" give "CA1/P2".
            string cert_policy = string.Format("{0}/{1}", param.CertificateAuthorityId, param.PolicyId);
            // The adapter list is read once per call and passed in, so GenerateHashedMAC itself
            // does no system lookup.
            NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();
            // The value "0" selects the request-id form of the request; any other value sends
            // organisation fields in place of the request id. A null AssetManagementTool throws
            // here.
            if (param.AssetManagementTool.Equals(Entrypoint.IsExecNormal))
            {
                // The PFX password fills both PKCS12_PIN and PKCS12_PIN_CONF, so the confirmation
                // always matches. This shape sends req_id.
                var data = new DeviceKeyRetrievalModel
                {
                    user_id = GenerateHashedMAC(nics),
                    user_password = userPassword,
                    PKCS12_PIN = pfxPassword,
                    PKCS12_PIN_CONF = pfxPassword,
                    req_id = param.RequestId,
                    SITE_ID = param.SiteId,
                    cert_policy = cert_policy,
                    ERR_PAGE = errorPath,
                    ERR_PAGE_SESSION = sessionErrorPath
                };

                return WebRequestExtensions.CreatePostRequest(new Uri(endpoint), data, cookies, null);
            }
            else
            {
                // This shape has no req_id; it adds asset_management_tool and the two organisation
                // fields.
                var data = new DeviceKeyRetrievalModelBackGround
                {
                    user_id = GenerateHashedMAC(nics),
                    user_password = userPassword,
                    PKCS12_PIN = pfxPassword,
                    PKCS12_PIN_CONF = pfxPassword,
                    SITE_ID = param.SiteId,
                    cert_policy = cert_policy,
                    ERR_PAGE = errorPath,
                    ERR_PAGE_SESSION = sessionErrorPath,
                    asset_management_tool = param.AssetManagementTool,
                    organization = param.Organization,
                    organization_unit = param.OrganizationUnit
                };
                return WebRequestExtensions.CreatePostRequest(new Uri(endpoint), data, cookies, null);
            }
        }


        /// <summary>
        /// Generates the hashed MAC string
        /// </summary>
        /// <returns></returns>
        public static string GenerateHashedMAC(NetworkInterface[] nics)
        {
            // An empty array passes this check but then fails the "No NIC" check below.
            if (nics == null)
            {
                throw new ArgumentNullException("nics");
            }

            // first stays true until a digest is appended. It controls both the '|' separator and
            // the final empty-result check.
            bool first = true;
            var buf = new StringBuilder();
            for (int i = 0; i < nics.Length; i++)
            {
                byte[] digest = null;
                // Any exception while reading or hashing one adapter is swallowed, so that adapter
                // is skipped instead of failing the whole call.
                try
                {
                    string addr = nics[i].GetPhysicalAddress().ToString(':');
                    // Only addresses that format to exactly 17 characters are kept, which fits six
                    // bytes as two hex digits each joined by five ':'. Adapters with empty or
                    // other-length addresses are skipped.
                    if (addr.Length != 17)
                    {
                        continue;
                    }

                    digest = addr.Hash();
                }
                catch { /* pass. */}

                // Only 20-byte digests are used, so every entry is exactly 40 hex characters.
                if (digest != null && digest.Length == 20)
                {
                    if (!first)
                    {
                        buf.Append('|');
                    }

                    first = false;

                    // X2 writes uppercase hex with a leading zero, so byte 0x0A becomes "0A". With
                    // two qualifying adapters the result is "HEX1|HEX2", 81 characters long.
                    var hex = new StringBuilder();
                    foreach (byte b in digest)
                    {
                        hex.Append(b.ToString("X2"));
                    }

                    buf.Append(hex.ToString());
                }
            }

            // Reached when no adapter produced a digest. The ArgumentException goes up through
            // whichever request builder called this.
            if (first)
            {
                throw new ArgumentException("No NIC");
            }

            string ret = buf.ToString();
            // The trace line logs only a fixed message, never the addresses or the digests.
            Trace.TraceInformation("Get info of interfaces.");
            return ret;
        }

        /// <summary>
        /// CA certificate Retrieval
        /// </summary>
        /// <param name="endpoint">The string full path of the end point</param> 
        /// <returns></returns>
        public static HttpWebRequest CaCertificateRetrieval(string endpoint, CertificateIdentifier param)
        {
            // This builder has no branch on AssetManagementTool. It sends neither cookies nor a
            // user agent.
            if (String.IsNullOrEmpty(endpoint))
            {
                throw new ArgumentNullException("endpoint");
            }

            if (param == null)
            {
                throw new ArgumentNullException("param");
            }

            string cert_policy = String.Format("{0}/{1}", param.CertificateAuthorityId, param.PolicyId);

            var data = new CaCertificateRetrievalModel
            {
                SITE_ID = param.SiteId,
                cert_policy = cert_policy
            };

            return WebRequestExtensions.CreatePostRequest(new Uri(endpoint), data, null, null);
        }

        /// <summary>
        /// Creates the request that sends the import result.
        /// </summary>
        /// <returns></returns>
        public static HttpWebRequest SendImportResult(string endpoint, CertificateIdentifier param, string userPassword, string userAgent, string result, string errorDescription)
        {
            // userPassword, userAgent and errorDescription are not checked and may reach the model
            // as null.
            if (String.IsNullOrEmpty(endpoint))
            {
                throw new ArgumentNullException("endpoint");
            }

            if (param == null)
            {
                throw new ArgumentNullException("param");
            }

            if (String.IsNullOrEmpty(result))
            {
                throw new ArgumentNullException("result");
            }

            string cert_policy = string.Format("{0}/{1}", param.CertificateAuthorityId, param.PolicyId);

            NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();

            // The variable is declared as the base type so either branch can assign it.
            StoreResultModel data;
            if (param.AssetManagementTool.Equals(Entrypoint.IsExecNormal))
            {
                data = new StoreResultModel
                {
                    SITE_ID = param.SiteId,
                    cert_policy = cert_policy,
                    req_id = param.RequestId,
                    user_id = GenerateHashedMAC(nics),
                    user_password = userPassword,
                    import_result = result,
                    error_description = errorDescription
                };
            }
            else
            {
                // Unlike the background device-key model, this variant still sends req_id next to
                // the organisation fields.
                data = new StoreResultModelBackGround
                {
                    SITE_ID = param.SiteId,
                    cert_policy = cert_policy,
                    req_id = param.RequestId,
                    user_id = GenerateHashedMAC(nics),
                    user_password = userPassword,
                    import_result = result,
                    error_description = errorDescription,
                    asset_management_tool = param.AssetManagementTool,
                    organization = param.Organization,
                    organization_unit = param.OrganizationUnit
                };
            }
            // No cookies are passed; the caller's user agent is.
            return WebRequestExtensions.CreatePostRequest(new Uri(endpoint), data, null, userAgent);
        }


        /// <summary>
        /// Field names are serialized as-is, so they must match the names the service expects.
        /// </summary>
        private class StoreResultModel
        {
            public string SITE_ID;
            public string cert_policy;
            public string req_id;
            public string user_id;
            public string user_password;
            public string import_result;
            public string error_description;
        }

        /// <summary>
        /// Derives from StoreResultModel so both variants can be held in one variable; it adds the
        /// organisation fields.
        /// </summary>
        private class StoreResultModelBackGround : StoreResultModel
        {
            public string asset_management_tool;
            public string organization;
            public string organization_unit;
        }

        /// <summary>
        /// Processes to Greeting to client
        /// </summary>
        /// <param name="endpoint">The full path of the end point</param>
        /// <returns></returns>
        public static HttpWebRequest Greeting(string endpoint, CertificateIdentifier param, string useragent)
        {
            // Unlike the other builders, useragent is passed through unchecked.
            if (String.IsNullOrEmpty(endpoint))
            {
                throw new ArgumentNullException("endpoint");
            }

            if (param == null)
            {
                throw new ArgumentNullException("param");
            }

            string cert_policy = String.Format("{0}/{1}", param.CertificateAuthorityId, param.PolicyId);

            // The normal branch sends the composed "CA/policy" string. The background branch below
            // takes cert_policy from param.CertPolicy, so the two can differ.
            if (param.AssetManagementTool.Equals(Entrypoint.IsExecNormal))
            {
                var data = new GreetingModel
                {
                    SITE_ID = param.SiteId,
                    cert_policy = cert_policy,
                    req_id = param.RequestId
                };

                return WebRequestExtensions.CreatePostRequest(new Uri(endpoint), data, null, useragent);
            }
            else
            {
                var data = new GreetingModelBackGround
                {
                    SITE_ID = param.SiteId,
                    cert_policy = param.CertPolicy,
                    asset_management_tool = param.AssetManagementTool,
                    organization = param.Organization,
                    organization_unit = param.OrganizationUnit
                };

                return WebRequestExtensions.CreatePostRequest(new Uri(endpoint), data, null, useragent);
            }
        }

        /// <summary>
        /// Body of the auth-code request built by DeviceKeyRetrieval4UPN.
        /// </summary>
        private class DeviceKeyRetrieval4UPNModel
        {
            public string action;
            public string auth_code;
            public string ERR_PAGE;
            public string ERR_PAGE_SESSION;
        }

        /// <summary>
        /// Normal-mode device-key body, which includes req_id.
        /// </summary>
        private class DeviceKeyRetrievalModel
        {
            public string user_id;
            public string user_password;
            public string PKCS12_PIN;
            public string PKCS12_PIN_CONF;
            public string req_id;
            public string SITE_ID;
            public string cert_policy;
            public string ERR_PAGE;
            public string ERR_PAGE_SESSION;
        }

        /// <summary>
        /// Background device-key body: no req_id, plus the asset-management and organisation
        /// fields.
        /// </summary>
        private class DeviceKeyRetrievalModelBackGround
        {
            public string user_id;
            public string user_password;
            public string PKCS12_PIN;
            public string PKCS12_PIN_CONF;
            public string SITE_ID;
            public string cert_policy;
            public string ERR_PAGE;
            public string ERR_PAGE_SESSION;
            public string asset_management_tool;
            public string organization;
            public string organization_unit;
        }

        /// <summary>
        /// Only the site and the composed policy are needed to fetch the CA certificate.
        /// </summary>
        private class CaCertificateRetrievalModel
        {
            public string SITE_ID;
            public string cert_policy;
        }

        /// <summary>
        /// Normal-mode greeting body keyed by the request id.
        /// </summary>
        private class GreetingModel
        {
            public string SITE_ID;
            public string cert_policy;
            public string req_id;
        }

        /// <summary>
        /// Background greeting body, which identifies the device by organisation instead of request
        /// id.
        /// </summary>
        private class GreetingModelBackGround
        {
            public string SITE_ID;
            public string cert_policy;
            public string asset_management_tool;
            public string organization;
            public string organization_unit;
        }
    }
}
