/*
 * Reads the importer's settings from an app settings collection, checks them and returns them as
 * string properties. Five entries are required first: BaseUrl, GreetingPath, DeviceKeyPath,
 * CaCertificatePath and SendImportResultPath. The four paths are then prefixed with BaseUrl.
 * ErrorPath, SessionErrorPath and three numeric settings must also be present, and each number
 * must parse as a non-negative int. Any failed check throws ImportException with
 * AppConfigUnavailable. The numbers are stored as the original text, so whoever uses them has to
 * parse them again.
 */
using System.Collections.Specialized;
using System.Security.Cryptography.X509Certificates;


namespace Lorveren.Importer
{
    public class SettingProperties
    {
        /// <summary>
        /// These constants are the key names looked up in the settings collection by
        /// CheckSettingProperties.
        /// </summary>
        public const string BaseUrlKey = "BaseUrl";
        public const string GreetingPathKey = "GreetingPath";
        public const string DeviceKeyPathKey = "DeviceKeyPath";
        public const string CaCertificatePathKey = "CaCertificatePath";
        public const string SendImportResultPathKey = "SendImportResultPath";
        public const string UserPasswordKey = "UserPassword";
        public const string ErrorPathKey = "ErrorPath";
        public const string SessionErrorPathKey = "SessionErrorPath";
        public const string MaxRetryCountKey = "MaxRetryCount";
        public const string InitialWaitTimeSecondKey = "InitialWaitTimeSecond";
        public const string HttpWebRequestTimeoutKey = "HttpWebRequestTimeout";

        /// <summary>
        /// サーバーURL
        /// </summary>
        public string BaseUrl { get; set; }

        /// <summary>
        /// Greetingパス
        /// </summary>
        public string Greeting { get; set; }

        /// <summary>
        /// DeviceIdパス
        /// </summary>
        public string DeviceKey { get; set; }

        /// <summary>
        /// CAfileパス
        /// </summary>
        public string CaCert { get; set; }

        /// <summary>
        /// UserPassword(暗号化器のパスワード)
        /// </summary>
        public string UserPassword { get; set; }

        /// <summary>
        /// 証明書透過エラー通知リクエストURLパス
        /// </summary>
        public string Error { get; set; }

        /// <summary>
        /// セッションエラーリダイレクト先URLパス
        /// </summary>
        public string SessionError { get; set; }

        /// <summary>
        /// CustomURL
        /// </summary>
        public string CustomURL { get; set; }
        /// <summary>
        /// インポート結果送信リクエストURLパス
        /// </summary>
        public string SendImportResult { get; set; }

        /// <summary>
        /// 最大リトライ回数
        /// </summary>
        public string MaxRetryCount { get; set; }

        /// <summary>
        /// 初回リトライ時のウェイト時間（秒）
        /// </summary>
        public string InitialWaitTimeSecond { get; set; }

        /// <summary>
        /// HTTP通信のタイムアウト時間（ミリ秒）
        /// </summary>
        public string HttpWebRequestTimeout { get; set; }
        /// <summary>
        /// The method validates in two stages, the URL parts first and the remaining settings
        /// second. It copies values into the result only after both stages pass, so it either
        /// returns a fully filled object or throws.
        /// </summary>
        public static SettingProperties CheckSettingProperties(NameValueCollection appSettings)
        {
            var settingProperties = new SettingProperties();


            // The collection's indexer gives null for an absent key, and string.IsNullOrEmpty
            // treats that the same as an empty value.
            var url = appSettings[BaseUrlKey];

            var greeting = appSettings[GreetingPathKey];

            var deviceKey = appSettings[DeviceKeyPathKey];

            var caCert = appSettings[CaCertificatePathKey];

            var sendImportResult = appSettings[SendImportResultPathKey];
            try
            {
                //app.configでのserverURLの設定が存在しない場合
                if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(greeting) || string.IsNullOrEmpty(deviceKey) || string.IsNullOrEmpty(caCert) || string.IsNullOrEmpty(sendImportResult))
                {
                    //originalエラー
                    throw new ImportException(ImportErrorCode.AppConfigUnavailable);
                }
                //パスの連結
                greeting = url + greeting;
                // The parts are joined by plain concatenation with no separator handling, so
                // exactly one of BaseUrl and the path value has to supply the slash between them.
                deviceKey = url + deviceKey;
                caCert = url + caCert;
                sendImportResult = url + sendImportResult;

                //暗号化器のパスワード
                var userPassword = "USER_PASSWORD_PLACEHOLDER";

                // ErrorPath and SessionErrorPath are stored as read and are not prefixed with
                // BaseUrl, unlike the four paths above.
                var error = appSettings[ErrorPathKey];

                var sessionError = appSettings[SessionErrorPathKey];

                var maxRetryCount = appSettings[MaxRetryCountKey];

                var initialWaitTimeSecond = appSettings[InitialWaitTimeSecondKey];

                var httpWebRequestTimeout = appSettings[HttpWebRequestTimeoutKey];

                // checkInt is reused, and each TryParse overwrites it just before its own < 0
                // test. For example, "0" passes, "-1" parses but fails, and "3.5" fails to parse.
                int checkInt;
                if (string.IsNullOrEmpty(userPassword) || string.IsNullOrEmpty(error) || string.IsNullOrEmpty(sessionError) ||
                    string.IsNullOrEmpty(maxRetryCount) || !int.TryParse(maxRetryCount, out checkInt) || checkInt < 0 ||
                    string.IsNullOrEmpty(initialWaitTimeSecond) || !int.TryParse(initialWaitTimeSecond, out checkInt) || checkInt < 0 ||
                    string.IsNullOrEmpty(httpWebRequestTimeout) || !int.TryParse(httpWebRequestTimeout, out checkInt) || checkInt < 0)
                {
                    //originalエラー
                    throw new ImportException(ImportErrorCode.AppConfigUnavailable);
                }

                // Nothing is assigned until both validation stages have passed.
                settingProperties.BaseUrl = url;
                settingProperties.Greeting = greeting;
                settingProperties.DeviceKey = deviceKey;
                settingProperties.CaCert = caCert;
                settingProperties.SendImportResult = sendImportResult;
                settingProperties.UserPassword = userPassword;
                settingProperties.Error = error;
                settingProperties.SessionError = sessionError;
                settingProperties.MaxRetryCount = maxRetryCount;
                settingProperties.InitialWaitTimeSecond = initialWaitTimeSecond;
                settingProperties.HttpWebRequestTimeout = httpWebRequestTimeout;
            }
            catch
            {
                // A bare throw rethrows the exception with its stack trace intact, so this catch
                // changes nothing about what the caller sees.
                throw;
            }

            return settingProperties;
        }
    }
}
