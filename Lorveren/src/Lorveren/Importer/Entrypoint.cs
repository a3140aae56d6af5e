/*
 * Runs one device-certificate import against a web service and reports the outcome back to it.
 * Input comes either from a pipe-separated identifier string (normal path, `AssetManagementTool`
 * "0") or from asset-management-tool settings and arguments gathered into a
 * `CertificateIdentifier`. `Execute` calls `ExecuteInternal`, which runs these steps in order:
 * greeting (session cookies, with a proxy-authentication fallback on HTTP 407), device PFX
 * download, an optional UPN auth-code step, optional CA download, and store installation.
 * Afterwards `Execute` posts OK/NG through `SendImportResult` when a session and request ID exist.
 * The steps share static state: `session`, `isUpn`, `ep_iex`/`ep_ex`, `Ret`, `ProxyCredentials`
 * and `WebRequest.DefaultWebProxy`.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace Lorveren.Importer
{
    /// <summary>
    /// All members are static, so one Execute call's session, isUpn and captured exceptions stay in
    /// place until the next call overwrites them.
    /// </summary>
    public static class Entrypoint
    {
        /// <summary>
        /// Cookies from the last background proxy-authenticated greeting, or null when that attempt
        /// failed; ProxyAuthenticateBackGround returns this value.
        /// </summary>
        public static IEnumerable<Cookie> Ret;
        /// <summary>
        /// Key looked for by EnsureSuccessResponse in "key=value" response lines; the matching
        /// integer value selects the import error.
        /// </summary>
        public const string errCodeString = "DevideidImporter_ErrCode";
        /// <summary>
        /// Set to true only by EnsureSuccessResponse on server code 9 and reset to false at the
        /// start of ExecuteInternal; on the normal path it makes RetrieveDeviceCertificate return
        /// null so the auth-code form runs.
        /// </summary>
        public static bool isUpn;

        /// <summary>
        /// Header read from a 407 reply in Greeting and stored as ProxyCredentials.ProxyAuthType.
        /// </summary>
        public const string HeaderProxyAuthenticate = "Proxy-Authenticate";

        /// <summary>
        /// Result flag sent by SendImportResult: RESULT_OK when the ImportResult holds an installed
        /// certificate, RESULT_NG otherwise.
        /// </summary>
        private const string RESULT_OK = "0";
        private const string RESULT_NG = "1";

        /// <summary>
        /// Carry exceptions out of the proxy-authentication and auth-code steps, which report
        /// failure by return value. ExecuteInternal clears both before those steps and rethrows
        /// them afterwards, ep_iex first.
        /// </summary>
        public static ImportException ep_iex;
        public static Exception ep_ex;

        /// <summary>
        /// Runs once, when the type is first used, so the module file version is traced before any
        /// import starts.
        /// </summary>
        static Entrypoint()
        {
            var versionInfo = FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location);
            Trace.TraceInformation("Module file version: {0}", versionInfo.FileVersion);
        }

        /// <summary>
        /// Sent as the User-Agent with "/" and the product version appended; a product version of
        /// 2.0.1 gives "DRARIZO_DEVICEID_IMPORTER_WIN/2.0.1".
        /// </summary>
        public const string UserAgent = "DRARIZO_DEVICEID_IMPORTER_WIN";

        /// <summary>
        /// アセット管理ツール判定 ("1":アセット管理ツール, "0":通常)
        /// </summary>
        public const string IsExecAssetManagementTool = "1";
        /// <summary>
        /// Compared with exact, case-sensitive Equals. In ExecuteInternal any value other than "0"
        /// takes the asset-tool branch, but root-certificate installation there requires exactly
        /// "1".
        /// </summary>
        public const string IsExecNormal = "0";

        /// <summary>
        /// ルート証明書インストール判定 "1":インストール, "0":インストールしない
        /// </summary>
        public const string IsInstallRootCertificate = "1";
        /// <summary>
        /// Like IsExecNormal, matched exactly; a value such as "2" neither installs nor counts as
        /// "0".
        /// </summary>
        public const string IsNotInstallRootCertificate = "0";

        /// <summary>
        /// Wraps every failure of ExecuteInternal into an ImportResult, so callers get a result
        /// rather than an exception. It then tries to report the outcome to the server. Failures
        /// while reporting are only traced, so the returned result reflects the import alone.
        /// </summary>
        public static ImportResult Execute(string certificateIdentifier, CertificateIdentifier certIdentifier, SettingProperties settings)
        {
            ImportResult r;
            try
            {
                // ExecuteInternal returns the CN of the installed certificate with a private key,
                // or null when none was found.
                var installed = ExecuteInternal(certificateIdentifier, certIdentifier, settings);
                r = new ImportResult(installed);
            }
            catch (ImportException ex)
            {
                Trace.TraceWarning("Import exception: {0}", ex.ErrorCode);
                r = new ImportResult(ex);
            }
            catch (Exception ex)
            {
                Trace.TraceError("Uncaught exception: {0}", ex.Dump());
                Trace.TraceError("Stack trace: {0}", ex.StackTrace);
                // Any non-import exception is reported as UnknownError; its details survive only
                // in the trace output.
                r = new ImportResult(new ImportException(ImportErrorCode.UnknownError));
            }

            // session is assigned from Greeting or from the proxy-authentication step inside
            // ExecuteInternal; without both required cookies nothing is reported.
            if (!IsLogined())
            {
                Trace.TraceWarning("Not logged in, skipping SendImportResult.");
                return r;
            }

            // The request ID is read after ExecuteInternal because it writes into this same
            // object. On the normal path it is copied from the parsed string; on the asset-tool
            // path it is filled from the Content-Disposition header of the device download.
            if (string.IsNullOrEmpty(certIdentifier.RequestId))
            {
                Trace.TraceWarning("Request ID not found, skipping SendImportResult.");
                return r;
            }

            // 失敗時のエラー内容
            string errorDescription = GetErrorDescription(r);

            Trace.TraceInformation("[SendImportResult] Start.");
            try
            {
                // errorDescription is null on success, because GetErrorDescription returns null
                // when there is no ErrorData.
                SendImportResult(certIdentifier, settings, r.InstalledCertificate != null ? RESULT_OK : RESULT_NG, errorDescription);
            }
            catch (ImportException ex)
            {
                Trace.TraceWarning("Send import result exception: {0}", ex.ErrorCode);
            }
            catch (Exception ex)
            {
                Trace.TraceError("Uncaught exception: {0}", ex.Dump());
                Trace.TraceError("Stack trace: {0}", ex.StackTrace);
            }
            Trace.TraceInformation("[SendImportResult] End.");

            return r;
        }

        /// <summary>
        /// Cookies from the last successful greeting, either direct or after proxy authentication;
        /// passed to the device request and checked by IsLogined.
        /// </summary>
        private static IEnumerable<Cookie> session;
        /// <summary>
        /// Returns true once both a "JSESSIONID" and a "nonce" cookie have been seen
        /// (case-sensitive names, any order). For [nonce, JSESSIONID] it returns true on the second
        /// cookie; [JSESSIONID] alone or an empty list gives false with "session is invalid".
        /// </summary>
        private static bool IsLogined()
        {
            if (session != null)
            {
                var jid = false;
                var non = false;
                foreach (var ck in session)
                {
                    if (ck.Name.Equals("JSESSIONID"))
                    {
                        jid = true;
                    }
                    if (ck.Name.Equals("nonce"))
                    {
                        non = true;
                    }
                    if (jid && non)
                    {
                        return true;
                    }
                }
                Trace.TraceWarning("session is invalid.");
                return false;
            }
            Trace.TraceWarning("session is null.");
            return false;
        }

        /// <summary>
        /// Looks up a resource string named after the error enum; ImportErrorCode.NetworkError
        /// reads key "NetworkError". It returns null for a successful result, and
        /// ResourceManager.GetString also yields null when no such key exists.
        /// </summary>
        public static string GetErrorDescription(ImportResult result)
        {
            if (result == null || result.ErrorData == null)
                return null;
            return SendImportResultErrorMessages.ResourceManager.GetString(result.ErrorData.ErrorCode.ToString());
        }

        /// <summary>
        /// Returns the CN of the first installed certificate with a private key, or null. Every
        /// expected failure leaves as an ImportException for Execute to wrap.
        /// </summary>
        private static string ExecuteInternal(string certId, CertificateIdentifier input, SettingProperties settings)
        {
            Trace.TraceInformation("Execute certificate installation.");
            Trace.TraceInformation("Certificate identifier: {0}", certId);

            //プロキシサーバー認証情報を初期化します。
            ProxyCredentials.Init();
            // isUpn is static and only ever set to true elsewhere, so it must be cleared here or a
            // previous run's UPN state would carry over.
            isUpn = false;
            //==========================
            string asmVerInfo = System.Windows.Forms.Application.ProductVersion;
            // Holds only the parsed pipe-separated identifier; its fields are copied into input so
            // the caller's object carries them.
            CertificateIdentifier cert = new CertificateIdentifier();

            // Parse and CheckParamater both signal bad input as FormatException, which becomes
            // InvalidCertificateIdentifier. A null certId becomes "", which splits into one field
            // and fails the four-field rule.
            try
            {

                // This branch is the normal, parameter-file path. A null AssetManagementTool
                // throws NullReferenceException here, which the FormatException catch does not
                // translate.
                if (input.AssetManagementTool.Equals(IsExecNormal))
                {
                    // @args == 'null' OR "\r\n" OR "SiteId|CertAuthId|PorcyId|ReqId"
                    cert = CertificateIdentifier.Parse(certId ?? "");
                    // Writing into input, not cert, lets Execute see RequestId after this method
                    // returns.
                    input.SiteId = cert.SiteId;
                    input.CertificateAuthorityId = cert.CertificateAuthorityId;
                    input.PolicyId = cert.PolicyId;
                    input.RequestId = cert.RequestId;
                }
                else
                {
                    //Lorverenが配布するアセット管理ツールから呼び出される場合

                    input = CertificateIdentifier.CheckParamater(input);
                    Trace.TraceInformation("Start execution from asset management tool.");
                }
            }
            catch (FormatException)
            {
                throw new ImportException(ImportErrorCode.InvalidCertificateIdentifier);
            }
            if (input.AssetManagementTool.Equals(IsExecNormal))
            {
                Trace.TraceInformation("strSd: {0}", input.SiteId);
                Trace.TraceInformation("strCd: {0}", input.CertificateAuthorityId);
                Trace.TraceInformation("strPd: {0}", input.PolicyId);
                Trace.TraceInformation("strReqId: {0}", input.RequestId);
            }
            else
            {
                Trace.TraceInformation("strOrganization: {0}", input.Organization);
                Trace.TraceInformation("strOrganizationUnit: {0}", input.OrganizationUnit);
                Trace.TraceInformation("strSiteId: {0}", input.SiteId);
                Trace.TraceInformation("strCertPolicy: {0}", input.CertPolicy);
                Trace.TraceInformation("strProxyHost: {0}", input.ProxyHost);
                Trace.TraceInformation("strProxyUserName: {0}", input.ProxyUserName);
                // Asterisks are printed only when a password is set; a null or empty value is
                // printed as-is.
                Trace.TraceInformation("strProxyPassword: {0}", string.IsNullOrEmpty(input.ProxyPassword) ? input.ProxyPassword : "********");
                Trace.TraceInformation("strInstallRootCertificate: {0}", input.InstallRootCertificate);
            }
            // PolicyId is non-empty here because both validators reject empty values. The match is
            // case-sensitive: "P-UCS-01" selects the CurrentUser store and user key set, while
            // "P-ucs-01" selects LocalMachine.
            bool isUserContext = input.PolicyId.Contains("UCS");    // UCの場合にはユーザーコンテキスト証明書とする

            //==========================
            if (input.AssetManagementTool.Equals(IsExecNormal))
            {
                // プロキシ設定を取得してセットします。
                WebRequest.DefaultWebProxy = WebRequest.GetSystemWebProxy();
            }
            else
            {
                //CASEプロキシサーバー情報が入力されている場合
                if (!string.IsNullOrEmpty(input.ProxyHost))
                {
                    // On the asset-tool path with no ProxyHost, DefaultWebProxy is left as it
                    // already was.
                    WebRequest.DefaultWebProxy = new WebProxy(input.ProxyHost);
                }
            }
            // STEP 1
            Trace.TraceInformation("[Greeting] Start.");
            // Greeting lets a WebException escape only for HTTP 407, after recording the proxy
            // auth type; every other failure arrives as ImportException and skips this catch.
            try
            {
                session = Entrypoint.Greeting(settings.Greeting, input, UserAgent + '/' + asmVerInfo);
            }
            catch (WebException)
            {
                //プロキシサーバー認証情報を初期化します。
                ep_iex = null;
                ep_ex = null;

                Trace.TraceInformation("[Proxy authenticate] Start.");
                //プロキシ設定クラス
                var proxy = WebRequest.DefaultWebProxy;
                //認証用プロキシの取得
                var proxyHost = proxy.GetProxy(new Uri(settings.Greeting)).Host;
                if (input.AssetManagementTool.Equals(IsExecNormal))
                {
                    session = FrmInputCredentials.ShowMiniForm(settings.Greeting, input, proxyHost, UserAgent + '/' + asmVerInfo);
                }
                else
                {
                    //AssetBMのトレースに記録
                    Trace.TraceInformation(CoreMessages.ProxyServer, proxyHost);
                    session = ProxyAuthenticateBackGround(settings.Greeting, input, UserAgent + '/' + asmVerInfo);
                }
                // Captured exceptions take priority; a null session with nothing captured becomes
                // a path-specific error, FrmInputAuthCodeClose for the form or
                // ProxyAuthenticateError otherwise.
                if (ep_iex != null) { throw ep_iex; }
                if (ep_ex != null) { throw ep_ex; }
                if (session == null)
                {
                    if (input.AssetManagementTool.Equals(IsExecNormal))
                    {
                        throw new ImportException(ImportErrorCode.FrmInputAuthCodeClose);
                    }
                    else
                    {
                        throw new ImportException(ImportErrorCode.ProxyAuthenticateError);
                    }
                }

                Trace.TraceInformation("[Proxy authenticate] End.");
            }

            // STEP 2
            // PINコード生成
            var pfxPassword = PinGenerator.GeneratePin(10);
            Trace.TraceInformation("[Greeting] End.");

            // STEP 3
            Trace.TraceInformation("[RetrieveDeviceCertificate] Start.");
            // On the normal path this returns null when the server answered with code 9; that null
            // is what triggers the auth-code block below.
            var device = Entrypoint.RetrieveDeviceCertificate(
                settings.DeviceKey, session, input, settings.UserPassword, pfxPassword,
                settings.Error, settings.SessionError, isUserContext);

            // isUpn is set by EnsureSuccessResponse when the server returns error code 9, and
            // cleared at the start of each Execute. On the asset-tool path a UPN response does not
            // return null, so this block is skipped.
            if (isUpn == true && device == null)
            {
                if (input.AssetManagementTool.Equals(IsExecNormal))
                {   //通常の実行

                    //認証情報を初期化します。
                    ep_iex = null;
                    ep_ex = null;

                    var action = "user_authenticate";

                    // The same session, PIN and store context are passed on, so the PFX obtained
                    // after UPN authentication is opened and stored like one from the direct
                    // request.
                    device = FrmInputAuthCode.ShowMiniForm(
                        settings.DeviceKey, session, action, pfxPassword, settings.Error, settings.SessionError, isUserContext);

                    if (ep_iex != null) { throw ep_iex; }
                    if (ep_ex != null) { throw ep_ex; }

                    if (device == null)
                    {
                        throw new ImportException(ImportErrorCode.FrmInputAuthCodeClose);
                    }
                }
            }

            Trace.TraceInformation("[RetrieveDeviceCertificate] End.");

            // Stays empty when root installation is skipped; InstallCertificates applies the same
            // condition and does not read it then.
            var root = new X509Certificate2Collection();
            // The normal path always fetches CA certificates; the asset-tool path fetches them
            // only when both flags are exactly "1".
            if (input.AssetManagementTool.Equals(IsExecNormal) ||
                (input.AssetManagementTool.Equals(IsExecAssetManagementTool) && input.InstallRootCertificate.Equals(IsInstallRootCertificate)))
            {
                Trace.TraceInformation("[RetrieveCACertificates] Start.");
                root = Entrypoint.RetrieveCACertificates(settings.CaCert, input);
                Trace.TraceInformation("[RetrieveCACertificates] End.");
            }

            Trace.TraceInformation("[InstallCertificates] Start.");
            Entrypoint.InstallCertificates(device, root, isUserContext, input.AssetManagementTool, input.InstallRootCertificate);
            Trace.TraceInformation("[InstallCertificates] End.");

            // Only the device certificate is expected to carry a private key, so the first one
            // with a key determines the returned name.
            foreach (var certificate in device)
            {
                if (certificate.HasPrivateKey)
                {
                    return certificate.GetCertificateCN();
                }
            }

            return null;
        }

        /// <summary>
        /// Accepts status 200 only; any other status, including another 2xx such as 204, becomes
        /// NetworkError.
        /// </summary>
        public static void EnsureOKStatusCode(HttpWebResponse resp)
        {
            if (resp.StatusCode != HttpStatusCode.OK)
            {
                Trace.TraceError("HTTP Status code: {0}", resp.StatusCode);
                throw new ImportException(ImportErrorCode.NetworkError);
            }
        }

        /// <summary>
        /// Scans the body line by line for "DevideidImporter_ErrCode=&lt;int&gt;", and the first
        /// parsable match decides the outcome. For "DevideidImporter_ErrCode=7" it throws
        /// CertificateBlocked; for 9 it sets isUpn and returns without reading further lines. An
        /// unlisted value such as 42 gives UnknownError, and a body with no such line passes.
        /// </summary>
        public static void EnsureSuccessResponse(string message)
        {
            var lines = message.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var line in lines)
            {
                // Splitting at the first '=' only keeps any later '=' inside the value. The key is
                // trimmed, and int.TryParse skips lines whose value is not an integer.
                var parts = line.Split(new[] { '=' }, 2);
                var errCode = 0;
                if (parts.Length == 2)
                {
                    if ((parts[0] ?? "").Trim() == errCodeString && int.TryParse(parts[1], out errCode))
                    {
                        ImportErrorCode e;
                        switch (errCode)
                        {
                            case 1:
                                e = ImportErrorCode.DownloadFailure;
                                break;
                            case 2:
                                e = ImportErrorCode.DeviceAuthenticationFailure;
                                break;
                            case 3:
                                e = ImportErrorCode.NetworkError;
                                break;
                            case 4:
                                e = ImportErrorCode.SystemMaintenance;
                                break;
                            case 5:
                                e = ImportErrorCode.NetworkError;
                                break;
                            case 6:
                                e = ImportErrorCode.NetworkError;
                                break;
                            case 7:
                                e = ImportErrorCode.CertificateBlocked;
                                break;
                            case 8:
                                e = ImportErrorCode.DeviceAuthenticationFailure;
                                break;
                            case 9:
                                isUpn = true;   //UPNによるユーザー認証の場合
                                return;
                            case 10:
                                e = ImportErrorCode.UserAuthenticationFailure;
                                break;
                            case 11:
                                e = ImportErrorCode.InvalidClient;
                                break;
                            case 12:
                                e = ImportErrorCode.InvalidClientVersion;
                                break;
                            case 13:
                                e = ImportErrorCode.RetryPossibleError;
                                break;
                            case 14:
                                e = ImportErrorCode.SendImportResultError;
                                break;
                            default:
                                e = ImportErrorCode.UnknownError;
                                break;
                        }
                        throw new ImportException(e);
                    }
                }

            }
        }

        /// <summary>
        /// Performs the greeting request and returns its cookies after the status and body checks
        /// pass. On HTTP 407 it rethrows the WebException so ExecuteInternal can start proxy
        /// authentication.
        /// </summary>
        public static IEnumerable<Cookie> Greeting(string endpoint, CertificateIdentifier input, string userAgent)
        {
            HttpWebResponse resp;
            try
            {
                // Request construction and retries are delegated; an ImportException from that
                // layer is passed on unchanged.
                resp = RetryableRequest.Run(() =>
                {
                    var target = RequestFactory.Greeting(endpoint, input, userAgent);
                    return (HttpWebResponse)target.GetResponse();
                });
            }
            catch (ImportException)
            {
                throw;
            }
            catch (WebException e)
            {
                Trace.TraceError("Error in handshake.");
                Trace.TraceError(e.Dump());
                // A connect failure is reported directly as NetworkError, so no proxy
                // authentication is attempted.
                if (e.Status == WebExceptionStatus.ConnectFailure)
                {
                    throw new ImportException(ImportErrorCode.NetworkError);
                }
                //プロキシサーバー認証情報のチェック
                var err407 = (HttpWebResponse)e.Response;
                if (err407 != null)
                {
                    // The Proxy-Authenticate header is stored before rethrowing, so the next
                    // greeting attempt can use that scheme.
                    if (HttpStatusCode.ProxyAuthenticationRequired.Equals(err407.StatusCode))
                    {
                        //プロキシサーバー認証情報を設定します。
                        ProxyCredentials.ProxyAuthType = err407.Headers.Get(Entrypoint.HeaderProxyAuthenticate);
                        //AssetBMのトレースに記録
                        Trace.TraceInformation("Proxy Auth Type : " + ProxyCredentials.ProxyAuthType);
                        throw e;
                    }
                }
                throw new ImportException(ImportErrorCode.NetworkError);
            }

            EnsureOKStatusCode(resp);
            // The body is checked for a server error code before cookies are collected, so an
            // error response never yields a session.
            EnsureSuccessResponse(resp.ReadStringToEnd());

            // Builds a new list from the response's cookie collection; its names are later checked
            // by IsLogined.
            var cookies = new List<Cookie>();
            foreach (Cookie ck in resp.Cookies)
            {
                cookies.Add(ck);
            }
            return cookies;
        }

        /// <summary>
        /// デバイスキーリトリーバルを行う
        /// </summary>
        /// <param name="endpoint">URLエンドポイント</param>
        /// <param name="cookies">ハンドシェイクで受け取ったクッキー</param>
        /// <param name="input">証明書識別子</param>
        /// <param name="userPassword">Basic認証で使うユーザーID兼パスワード</param>
        /// <param name="pfxPassword">PFXのパスワード</param>
        /// <param name="errorPath">エラー画面URLの文字列</param>
        /// <param name="sessionErrorPath">セッションエラー時リダイレクトURL</param>
        /// <param name="isUserContext">ユーザーコンテキスト証明書を使うか否か</param>
        /// <returns>X509Certificate2Collection</returns>
        public static X509Certificate2Collection RetrieveDeviceCertificate(
             string endpoint, IEnumerable<Cookie> cookies, CertificateIdentifier input, string userPassword, string pfxPassword, string errorPath, string sessionErrorPath, bool isUserContext)
        {
            HttpWebResponse resp;
            try
            {
                resp = RetryableRequest.Run(() =>
                {
                    // The PFX password is sent with the request, and the same value is used to
                    // open the returned PFX below.
                    var target = RequestFactory.DeviceKeyRetrieval(endpoint, input, cookies, userPassword, pfxPassword, errorPath, sessionErrorPath);
                    return (HttpWebResponse)target.GetResponse();
                });
            }
            catch (ImportException)
            {
                throw;
            }
            catch (WebException)
            {
                throw new ImportException(ImportErrorCode.NetworkError);
            }

            EnsureOKStatusCode(resp);

            // The body is either PFX bytes or a text error; the ASCII decoding is only for the
            // error-code scan.
            byte[] pfxData = resp.ReadBinaryToEnd();
            EnsureSuccessResponse(Encoding.ASCII.GetString(pfxData));

            //ResponseヘッダーのContentDispositionより、requestidを抜き出す
            if (input.AssetManagementTool.Equals(IsExecAssetManagementTool))
            {
                //CASE アセットマネージメントツールの場合
                string val = resp.Headers["Content-Disposition"];
                // Accepts a quoted or unquoted filename parameter. With 'attachment;
                // filename="12345.pfx"' the group is "12345.pfx", so RequestId becomes "12345"; an
                // unquoted value ends at the next ';'. Without a match, RequestId keeps its
                // previous value.
                Regex re = new Regex(
                    "filename\\s*=\\s*(?:\"(?<filename>[^\"]*)\"|(?<filename>[^;]*))",
                    RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace
                );
                Match match = re.Match(val);
                if (match.Success)
                {
                    input.RequestId = Path.GetFileNameWithoutExtension(match.Groups["filename"].Value);
                }
                Trace.TraceInformation("Request ID: {0}", input.RequestId);
            }

            //UPNによるユーザー認証の場合には、
            //UPN確認画面を実行する。
            if (isUpn == true && input.AssetManagementTool.Equals(IsExecNormal))
            {
                return null;
            }

            var ret = new X509Certificate2Collection();

            try
            {
                // PersistKeySet keeps the private key in its container after import; user or
                // machine key storage follows isUserContext, matching the store chosen in
                // InstallCertificates.
                var flags = X509KeyStorageFlags.PersistKeySet;
                flags |= isUserContext ? X509KeyStorageFlags.UserKeySet : X509KeyStorageFlags.MachineKeySet;
                ret.Import(pfxData, pfxPassword, flags);
            }
            catch (CryptographicException)
            {
                // A wrong password or malformed PFX data is reported as InvalidCertificateData.
                throw new ImportException(ImportErrorCode.InvalidCertificateData);
            }

            return ret;

        }

        /// <summary>
        /// デバイスキーリトリーバルを行う
        /// </summary>
        /// <param name="endpoint">URLエンドポイント</param>
        /// <param name="cookies">ハンドシェイクで受け取ったクッキー</param>
        /// <param name="action">アクション追加パス名</param>
        /// <param name="inputAuthCode">入力認証コード</param>
        /// <param name="pfxPassword">PFXのパスワード</param>
        /// <param name="errorPath">エラー画面URLの文字列</param>
        /// <param name="sessionErrorPath">セッションエラー時リダイレクトURL</param>
        /// <param name="isUserContext">ユーザーコンテキスト証明書を使うか否か</param>
        /// <returns></returns>
        public static X509Certificate2Collection RetrieveDeviceCertificate4UPN(
             string endpoint, IEnumerable<Cookie> cookies, string action, string inputAuthCode, string pfxPassword, string errorPath, string sessionErrorPath, bool isUserContext)
        {
            // Runs after UPN authentication; the request is built from the action and the entered
            // code. No RequestId is extracted, and a code-9 reply here only sets isUpn before the
            // body is imported.
            HttpWebResponse resp;
            try
            {
                resp = RetryableRequest.Run(() =>
                {
                    var target = RequestFactory.DeviceKeyRetrieval4UPN(endpoint, action, inputAuthCode, cookies, errorPath, sessionErrorPath);
                    return (HttpWebResponse)target.GetResponse();
                });
            }
            catch (ImportException)
            {
                throw;
            }
            catch (WebException)
            {
                throw new ImportException(ImportErrorCode.NetworkError);
            }

            EnsureOKStatusCode(resp);

            byte[] pfxData = resp.ReadBinaryToEnd();
            EnsureSuccessResponse(Encoding.ASCII.GetString(pfxData));

            var ret = new X509Certificate2Collection();

            try
            {
                var flags = X509KeyStorageFlags.PersistKeySet;
                flags |= isUserContext ? X509KeyStorageFlags.UserKeySet : X509KeyStorageFlags.MachineKeySet;
                ret.Import(pfxData, pfxPassword, flags);
            }
            catch (CryptographicException)
            {
                throw new ImportException(ImportErrorCode.InvalidCertificateData);
            }

            return ret;
        }

        /// <summary>
        /// CA証明書のリトリーブを行う
        /// </summary>
        /// <param name="endpoint">URLエンドポイント</param>
        /// <param name="input">証明書識別子</param>
        /// <returns></returns>
        public static X509Certificate2Collection RetrieveCACertificates(string endpoint, CertificateIdentifier input)
        {
            // The body is text handed to CertificateParser; an error-code line is checked first,
            // and a parse failure surfaces as InvalidCertificateData.
            HttpWebResponse resp;
            try
            {
                resp = RetryableRequest.Run(() =>
                {
                    var target = RequestFactory.CaCertificateRetrieval(endpoint, input);
                    return (HttpWebResponse)target.GetResponse();
                });
            }
            catch (ImportException)
            {
                throw;
            }
            catch (WebException)
            {
                throw new ImportException(ImportErrorCode.NetworkError);
            }

            EnsureOKStatusCode(resp);

            string ret = resp.ReadStringToEnd();
            EnsureSuccessResponse(ret);

            try
            {
                return CertificateParser.Parse(ret);
            }
            catch (CryptographicException)
            {
                throw new ImportException(ImportErrorCode.InvalidCertificateData);
            }
        }

        /// <summary>
        /// デバイス証明書とCA証明書をインストールする
        /// </summary>
        /// <param name="device">デバイス証明書</param>
        /// <param name="root">CA証明書</param>
        /// <param name="isUserContext">ユーザーコンテキスト証明書を使うか否か</param>
        /// <param name="assetManagementTool">アセット管理ツール判定 ("1":アセット管理ツール, "0":通常)</param>
        /// <param name="installRootCert">ルート証明書インストール判定 ("1":インストール, "0":インストールしない)</param>
        public static void InstallCertificates(X509Certificate2Collection device, X509Certificate2Collection root, bool isUserContext, string assetManagementTool, string installRootCert)
        {
            // The store location follows the same PolicyId rule as the key storage flags in the
            // retrieval methods.
            var location = isUserContext ? StoreLocation.CurrentUser : StoreLocation.LocalMachine;

            try
            {
                // The device certificate is installed before the roots, so a store failure there
                // leaves the roots uninstalled; a CryptographicException from either step becomes
                // CertificateStoreAccessDenied.
                CertificateInstaller.InstallDeviceCertificate(device, location, assetManagementTool, installRootCert);

                if (assetManagementTool.Equals(IsExecNormal) ||
                (assetManagementTool.Equals(IsExecAssetManagementTool) && installRootCert.Equals(IsInstallRootCertificate)))
                {
                    CertificateInstaller.InstallRootCertificates(root, location);
                }
            }
            catch (CryptographicException)
            {
                throw new ImportException(ImportErrorCode.CertificateStoreAccessDenied);
            }
        }

        /// <summary>
        /// 成功・失敗をSendImportResultに送る
        /// 成功・失敗に関わらず200が返ることを期待する
        /// </summary>
        /// <param name="input">証明書識別子</param>
        /// <param name="settings">設定情報</param>
        /// <param name="result">OKまたはNG</param>
        /// <param name="errorDescription">エラーの状態を表す説明文字列</param>
        private static void SendImportResult(CertificateIdentifier input,
            SettingProperties settings, string result, string errorDescription)
        {
            // Posts the result flag and description. Success is judged both by HTTP 200 and by the
            // absence of an error-code line in the reply.
            Trace.TraceInformation("strResult: {0}", result == RESULT_OK ? "OK" : "NG");
            Trace.TraceInformation("strErrorDescription: {0}", errorDescription);
            HttpWebResponse resp;
            try
            {
                resp = RetryableRequest.Run(() =>
                {
                    // The User-Agent is built inside the lambda, so it is formed again on each
                    // attempt.
                    var asmVerInfo = System.Windows.Forms.Application.ProductVersion;
                    var target = RequestFactory.SendImportResult(settings.SendImportResult, input, settings.UserPassword, UserAgent + '/' + asmVerInfo, result, errorDescription);
                    return (HttpWebResponse)target.GetResponse();
                });
            }
            catch (ImportException)
            {
                throw;
            }
            catch (WebException e)
            {
                Trace.TraceError("Error in SendImportResult.");
                Trace.TraceError(e.Dump());
                throw new ImportException(ImportErrorCode.NetworkError);
            }

            EnsureOKStatusCode(resp);
            EnsureSuccessResponse(resp.ReadStringToEnd());
        }

        /// <summary>
        /// Splits the configured proxy account into user name and domain, then repeats the
        /// greeting. Failure is reported by returning null plus ep_iex/ep_ex rather than by
        /// throwing. An empty user name or password returns null with nothing captured, which
        /// ExecuteInternal turns into ProxyAuthenticateError.
        /// </summary>
        public static IEnumerable<Cookie> ProxyAuthenticateBackGround(string endpoint, CertificateIdentifier input, string userAgent)
        {
            // プロキシ認証するアカウントのユーザ名が空の場合
            if (string.IsNullOrEmpty(input.ProxyUserName))
            {
                Trace.TraceError(CoreMessages.UserNameIsNullOrEmpty);
                return null;
            }
            // プロキシ認証するアカウントのパスワードが空の場合
            if (string.IsNullOrEmpty(input.ProxyPassword))
            {
                Trace.TraceError(CoreMessages.PasswordIsNullOrEmpty);
                return null;
            }

            // プロキシ認証するアカウントのユーザ名からドメインの取り出し
            var domainSeparatorPosition = input.ProxyUserName.LastIndexOf("@");
            // Without '@' only UserName is set here; Domain is left as it already was.
            if (domainSeparatorPosition < 0)
            {
                // ユーザ名にドメインが設定されていない場合
                ProxyCredentials.UserName = input.ProxyUserName;
            }
            else
            {
                // ユーザ名にドメインが設定されている場合
                ProxyCredentials.UserName
                    = input.ProxyUserName.Substring(0, domainSeparatorPosition);
                ProxyCredentials.Domain
                    = input.ProxyUserName.Substring(domainSeparatorPosition + 1, input.ProxyUserName.Length - (domainSeparatorPosition + 1));
            }
            // プロキシ認証するアカウントのパスワードの取り出し
            ProxyCredentials.Password = input.ProxyPassword;

            try
            {
                // A WebException from this second greeting means another 407 was received, so it
                // is recorded as ProxyAuthenticateError.
                Ret = Entrypoint.Greeting(endpoint, input, userAgent);
            }
            catch (WebException)
            { /* - プロキシサーバー認証エラー */
                Ret = null;
                ep_iex = new ImportException(ImportErrorCode.ProxyAuthenticateError);
            }
            catch (ImportException ex)
            {
                Ret = null;
                ep_iex = ex;
            }catch(Exception ex)
            {
                Ret = null;
                ep_ex =ex ;
            }

            return Ret;
        }
    }

    /// <summary>
    /// Mutable carrier for the identifiers of one import. It is filled either by Parse from a
    /// pipe-separated string or by SetAssetManagementToolParamater and updateConfigFromArgs
    /// followed by CheckParamater. The same instance is updated in place during the import,
    /// including RequestId.
    /// </summary>
    public class CertificateIdentifier
    {
        /// <summary>
        /// Keys read from the asset-management-tool settings collection by
        /// SetAssetManagementToolParamater.
        /// </summary>
        public const string AssetManagementToolKey = "asset_management_tool";
        public const string OrganizationKey = "organization";
        public const string OrganizationUnitKey = "organization_unit";
        public const string SiteIdKey = "site_id";
        public const string CertPolicyKey = "cert_policy";
        public const string ProxyHostKey = "proxy_host";
        public const string ProxyUserNameKey = "proxy_user_name";
        public const string ProxyPasswordKey = "proxy_password";
        public const string InstallRootCertificateKey = "install_root_certificate";

        public string SiteId { get; set; }
        public string CertificateAuthorityId { get; set; }
        public string PolicyId { get; set; }
        public string RequestId { get; set; }

        /// <summary>
        /// "0": ユーザーがダウンロードするファイル , "1": アセット管理ツールが取得するファイル
        /// </summary>
        public string AssetManagementTool { get; set; }

        /// <summary>
        /// ユーザーがダウンロードするパラメータファイルから取得する場合：証明書のルートCAのOB
        /// アセット管理ツール用パラメータファイルから取得する場合 ：証明書のサブジェクトのO
        /// </summary>
        public string Organization { get; set; }
        /// <summary>
        /// アセット管理ツール用パラメータファイルから取得する場合 ：証明書のサブジェクトのOU
        /// </summary>
        public string OrganizationUnit { get; set; }
        /// <summary>
        /// アセット管理ツール用パラメータファイルから取得する場合 ：CSRの場合は空、新規発行の場合はCTJPoCと入る
        /// </summary>
        public string CertPolicy { get; set; }
        /// <summary>
        /// アセット管理ツール用パラメータファイルから取得する場合 ：プロキシサーバー情報
        /// </summary>
        public string ProxyHost { get; set; }
        /// <summary>
        /// アセット管理ツール用パラメータファイルから取得する場合 ：プロキシにBasic認証する場合のユーザ名
        /// </summary>
        public string ProxyUserName { get; set; }
        /// <summary>
        /// アセット管理ツール用パラメータファイルから取得する場合 ：プロキシにBasic認証する場合のパスワード
        /// </summary>
        public string ProxyPassword { get; set; }
        /// <summary>
        /// アセット管理ツール用パラメータファイルから取得する場合 ：
        /// ルート証明書のインストール可否判定. "1":インストール, "0":インストールしない
        /// </summary>
        public string InstallRootCertificate { get; set; }


        /// <summary>
        /// 通常起動
        /// 証明書識別子を読み取ります
        /// </summary>
        /// <param name="value">CertificateIdentifier</param>
        public static CertificateIdentifier Parse(string value)
        {
            // Requires exactly four '|'-separated, non-empty fields, with lengths up to 15, 15,
            // 100 and 15. The 148 limit is those maxima plus three separators (15+15+100+15+3). It
            // is checked before trimming, so padding counts toward it.
            if (value == null)
                throw new ArgumentNullException("value");

            if (value.Length > 148)
                throw new FormatException();

            // Both the whole string and each field are trimmed. " S1 | CA1 | UCS-P | R1 " gives
            // SiteId "S1", CertificateAuthorityId "CA1", PolicyId "UCS-P" and RequestId "R1".
            var items = value.Trim().Split('|');
            if (items.Length != 4)
                throw new FormatException();
            var ret = new CertificateIdentifier()
            {
                SiteId = items[0].Trim(),
                CertificateAuthorityId = items[1].Trim(),
                PolicyId = items[2].Trim(),
                RequestId = items[3].Trim()
            };
            if (ret.SiteId == "" || ret.SiteId.Length > 15 ||
                ret.CertificateAuthorityId == "" || ret.CertificateAuthorityId.Length > 15 ||
                ret.PolicyId == "" || ret.PolicyId.Length > 100 ||
                ret.RequestId == "" || ret.RequestId.Length > 15)
            {
                throw new FormatException();
            }

            return ret;
        }
        /// <summary>
        /// アセット管理ツールから起動
        /// 証明書識別子を読み取ります
        /// </summary>
        /// <param name="certIdentifier">CertificateIdentifier</param>
        public static CertificateIdentifier CheckParamater(
            CertificateIdentifier certIdentifier)
        {
            // Any exception inside this block, including a NullReferenceException from a missing
            // required field, leaves as FormatException. OrganizationUnit may be null or empty,
            // and the proxy fields are not checked.
            try
            {
                // プロファイル(ポリシー)がCACAOのポリシーIDとCAIDから構成されていること
                string[] policyAndCA = certIdentifier.CertPolicy.Split('/');
                if (policyAndCA.Length != 2)
                {
                    throw new FormatException();
                }
                certIdentifier.CertificateAuthorityId = policyAndCA[0];
                certIdentifier.PolicyId = policyAndCA[1];

                // 正しいパラメータが設定されているか
                if (certIdentifier.AssetManagementTool == "" || certIdentifier.AssetManagementTool.Length > 1 ||
                    certIdentifier.Organization == "" || certIdentifier.Organization.Length > 100 ||
                    (!String.IsNullOrEmpty(certIdentifier.OrganizationUnit) && certIdentifier.OrganizationUnit.Length > 100) ||
                    certIdentifier.SiteId == "" || certIdentifier.SiteId.Length > 15 ||
                    certIdentifier.CertificateAuthorityId == "" || certIdentifier.CertificateAuthorityId.Length > 15 ||
                    certIdentifier.PolicyId == "" || certIdentifier.PolicyId.Length > 100 ||
                    certIdentifier.InstallRootCertificate == "" || certIdentifier.InstallRootCertificate.Length > 1)
                {
                    throw new FormatException();
                }
            }
            catch (Exception)
            {
                throw new FormatException();
            }

            return certIdentifier;
        }

        /// <summary>
        /// アセット管理ツールから起動
        /// コマンドライン引数の値をcert変数へ設定します。
        /// すでに値が設定されている項目は上書きます。
        /// </summary>
        /// <param name="args">コマンドライン引数</param>
        /// <param name="certIdentifier">CertificateIdentifier</param>
        public static CertificateIdentifier updateConfigFromArgs(string[] args,CertificateIdentifier certIdentifier)
        {

            // args[0] is not read here, and empty arguments never overwrite a value from the
            // settings. With four arguments only Organization, OrganizationUnit and SiteId change;
            // AssetManagementTool cannot be set from arguments.
            if (args.Length >= 2 && !String.IsNullOrEmpty(args[1])) { certIdentifier.Organization = args[1]; }
            if (args.Length >= 3 && !String.IsNullOrEmpty(args[2])) { certIdentifier.OrganizationUnit = args[2]; }
            if (args.Length >= 4 && !String.IsNullOrEmpty(args[3])) { certIdentifier.SiteId = args[3]; }
            if (args.Length >= 5 && !String.IsNullOrEmpty(args[4])) { certIdentifier.CertPolicy = args[4]; }
            if (args.Length >= 6 && !String.IsNullOrEmpty(args[5])) { certIdentifier.ProxyHost = args[5]; }
            if (args.Length >= 7 && !String.IsNullOrEmpty(args[6])) { certIdentifier.ProxyUserName = args[6]; }
            if (args.Length >= 8 && !String.IsNullOrEmpty(args[7])) { certIdentifier.ProxyPassword = args[7]; }
            if (args.Length >= 9 && !String.IsNullOrEmpty(args[8])) { certIdentifier.InstallRootCertificate = args[8]; }
            return certIdentifier;
        }

        /// <summary>
        /// アセット管理ツールから起動
        /// Config情報を読み取ります
        /// </summary>
        /// <param name="appSettings">NameValueCollection</param>
        public static CertificateIdentifier SetAssetManagementToolParamater(
            NameValueCollection appSettings)
        {

            // Keys missing from the settings leave their property null; CheckParamater later
            // rejects a null required field.
            CertificateIdentifier certIdentifier = new CertificateIdentifier();

            certIdentifier.AssetManagementTool = appSettings[CertificateIdentifier.AssetManagementToolKey];
            certIdentifier.Organization = appSettings[CertificateIdentifier.OrganizationKey];
            certIdentifier.OrganizationUnit = appSettings[CertificateIdentifier.OrganizationUnitKey];
            certIdentifier.SiteId = appSettings[CertificateIdentifier.SiteIdKey];
            certIdentifier.CertPolicy = appSettings[CertificateIdentifier.CertPolicyKey];
            certIdentifier.ProxyHost = appSettings[CertificateIdentifier.ProxyHostKey];
            certIdentifier.ProxyUserName = appSettings[CertificateIdentifier.ProxyUserNameKey];
            certIdentifier.ProxyPassword = appSettings[CertificateIdentifier.ProxyPasswordKey];
            certIdentifier.InstallRootCertificate = appSettings[CertificateIdentifier.InstallRootCertificateKey];

            Trace.TraceInformation(
                "Setting property [asset_management_tool] : {0}", certIdentifier.AssetManagementTool);
            Trace.TraceInformation(
                "Setting property [organization] : {0}", certIdentifier.Organization);
            Trace.TraceInformation(
                "Setting property [organization_unit] : {0}", certIdentifier.OrganizationUnit);
            Trace.TraceInformation(
                "Setting property [site_id] : {0}", certIdentifier.SiteId);
            Trace.TraceInformation(
                "Setting property [cert_policy] : {0}", certIdentifier.CertPolicy);
            Trace.TraceInformation(
                "Setting property [proxy_host] : {0}", certIdentifier.ProxyHost);
            Trace.TraceInformation(
                "Setting property [proxy_user_name] : {0}", certIdentifier.ProxyUserName);
            // Asterisks appear only when a password is configured; a null or empty value is logged
            // unchanged.
            Trace.TraceInformation(
                "Setting property [proxy_password] : {0}", string.IsNullOrEmpty(certIdentifier.ProxyPassword) ? certIdentifier.ProxyPassword : "********");
            Trace.TraceInformation(
                "Setting property [install_root_certificate] : {0}", certIdentifier.InstallRootCertificate);

            return certIdentifier;
        }
    }
}
