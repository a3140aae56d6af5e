using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Xunit;

namespace Lorveren.Importer.Tests
{
    /// <summary>
    /// The rules the import jobs rest on, checked with no server.
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// A CA certificate in base64 DER. The parser test expects its subject to be "CN=Rule CA",
        /// and the store test installs and removes it.
        /// </summary>
        internal const string CaDer = "MIIBejCCAR+gAwIBAgIUKP0qA9FeBcJwhBMg1q6dqt4jmOgwCgYIKoZIzj0EAwIwEjEQMA4GA1UEAwwHUnVsZSBDQTAeFw0yNjEyMTQwMjE0MDFaFw0zNjEyMTEwMjE0MDFaMBIxEDAOBgNVBAMMB1J1bGUgQ0EwWTATBgcqhkjOPQIBBggqhkjOPQMBBwNCAAQK27u7clUacfWFVlVxot0MCVwfAxZO7hTZN32QE+eI1C1v79fwhdMs+smBNlAWTj1ik1FDpPgzicFnh52wGSDWo1MwUTAdBgNVHQ4EFgQUV9xQ4SOBzmlDRWjHD7Tb0Oh3g/owHwYDVR0jBBgwFoAUV9xQ4SOBzmlDRWjHD7Tb0Oh3g/owDwYDVR0TAQH/BAUwAwEB/zAKBggqhkjOPQQDAgNJADBGAiEAqoGGtsfAK3kMr7/5dax0cL79lIK5vsazbaYeqn31GGACIQDEINvy6F/2vZVg4uSg1mRvQrsNOS0CqDmierYtuo/eiw==";

        /// <summary>
        /// These are the keys Program reads. Two retries match the busy test, a zero wait keeps
        /// retries quick, and the timeout is in seconds.
        /// </summary>
        public static NameValueCollection Settings(string baseUrl)
        {
            return new NameValueCollection
            {
                { "BaseUrl", baseUrl }, { "GreetingPath", "/greeting" }, { "DeviceKeyPath", "/devicekey" },
                { "CaCertificatePath", "/cacertificates" }, { "SendImportResultPath", "/importresult" },
                { "ErrorPath", "/error" }, { "SessionErrorPath", "/sessionerror" },
                { "MaxRetryCount", "2" }, { "InitialWaitTimeSecond", "0" }, { "HttpWebRequestTimeout", "10" }
            };
        }

        static ImportErrorCode Code(Action action)
        {
            return Assert.Throws<ImportException>(() => action()).ErrorCode;
        }

        [Fact]
        public void EveryErrorCodeHasItsWindowAndReportTexts()
        {
            foreach (ImportErrorCode code in Enum.GetValues(typeof(ImportErrorCode)))
            {
                // This is the one code excused from carrying texts.
                if (code == ImportErrorCode.FrmInputAuthCodeClose)
                    continue;
                // MainWin finds the text the same way.
                var property = typeof(MainWin).Assembly.GetType("Lorveren.Importer.Messages")
                    .GetProperty(code.ToString(), BindingFlags.Static | BindingFlags.NonPublic);
                // A code with no property gets null here and fails with a NullReferenceException
                // before the assert runs.
                Assert.False(string.IsNullOrEmpty((string)property.GetValue(null, null)), code.ToString());
                Assert.False(string.IsNullOrEmpty(Entrypoint.GetErrorDescription(new ImportResult(new ImportException(code)))), code.ToString());
            }
        }

        [Fact]
        public void SettingsAreCheckedAndPathsJoined()
        {
            var settings = Settings("http://service:1");
            var checkedSettings = SettingProperties.CheckSettingProperties(settings);
            Assert.Equal("http://service:1/greeting", checkedSettings.Greeting);
            Assert.Equal("http://service:1/importresult", checkedSettings.SendImportResult);
            Assert.Equal("/error", checkedSettings.Error);

            // A negative retry count or a missing BaseUrl makes the whole config unusable.
            settings["MaxRetryCount"] = "-1";
            Assert.Equal(ImportErrorCode.AppConfigUnavailable, Code(() => SettingProperties.CheckSettingProperties(settings)));
            // A fresh collection is needed, since the one above still holds -1.
            settings = Settings("http://service:1");
            settings.Remove("BaseUrl");
            Assert.Equal(ImportErrorCode.AppConfigUnavailable, Code(() => SettingProperties.CheckSettingProperties(settings)));
        }

        [Fact]
        public void IdentifierIsParsedFromFourFields()
        {
            // Fields are trimmed. Fewer than four fields, an empty field or a sixteen-digit
            // request id each throw.
            var parsed = CertificateIdentifier.Parse(" S1 | CA1 |UCS_P| R1 ");
            Assert.Equal(new[] { "S1", "CA1", "UCS_P", "R1" }, new[] { parsed.SiteId, parsed.CertificateAuthorityId, parsed.PolicyId, parsed.RequestId });
            Assert.Throws<FormatException>(() => CertificateIdentifier.Parse("S1|CA1|UCS_P"));
            Assert.Throws<FormatException>(() => CertificateIdentifier.Parse("S1||UCS_P|R1"));
            Assert.Throws<FormatException>(() => CertificateIdentifier.Parse("S1|CA1|UCS_P|" + new string('9', 16)));
        }

        [Fact]
        public void AssetManagementParametersComeFromSettingsAndArguments()
        {
            var fromSettings = new CertificateIdentifier { Organization = "Org", SiteId = "S1", CertPolicy = "CA1/UCS_P", InstallRootCertificate = "0" };
            // An empty argument keeps the settings' value. Organization stays "Org", "Unit" and
            // "S2" replace theirs, and InstallRootCertificate keeps "0".
            var merged = CertificateIdentifier.updateConfigFromArgs(new[] { "1", "", "Unit", "S2" }, fromSettings);
            Assert.Equal(new[] { "Org", "Unit", "S2", "0" }, new[] { merged.Organization, merged.OrganizationUnit, merged.SiteId, merged.InstallRootCertificate });

            merged.AssetManagementTool = "1";
            // CertPolicy splits at the slash into the CA and policy ids. Without a slash, or
            // without an organization, the check throws.
            var checkedInput = CertificateIdentifier.CheckParamater(merged);
            Assert.Equal("CA1", checkedInput.CertificateAuthorityId);
            Assert.Equal("UCS_P", checkedInput.PolicyId);

            merged.CertPolicy = "UCS_P";
            Assert.Throws<FormatException>(() => CertificateIdentifier.CheckParamater(merged));
            merged.CertPolicy = "CA1/UCS_P";
            merged.Organization = null;
            Assert.Throws<FormatException>(() => CertificateIdentifier.CheckParamater(merged));
        }

        [Fact]
        public void ServiceErrorCodesMapToImportErrors()
        {
            // A body without the marker counts as success.
            Entrypoint.EnsureSuccessResponse("<html>no code here</html>");
            // Spaces after the = and CR LF around the line are allowed.
            Assert.Equal(ImportErrorCode.DeviceAuthenticationFailure, Code(() => Entrypoint.EnsureSuccessResponse("x\r\nDevideidImporter_ErrCode= 8\r\n")));
            Assert.Equal(ImportErrorCode.UserAuthenticationFailure, Code(() => Entrypoint.EnsureSuccessResponse("DevideidImporter_ErrCode=10")));
            Assert.Equal(ImportErrorCode.SendImportResultError, Code(() => Entrypoint.EnsureSuccessResponse("DevideidImporter_ErrCode=14")));
            // A code with no mapping becomes UnknownError.
            Assert.Equal(ImportErrorCode.UnknownError, Code(() => Entrypoint.EnsureSuccessResponse("DevideidImporter_ErrCode=99")));
            try
            {
                // Code 9 raises isUpn and returns without throwing, even though a code 1 follows
                // on the next line.
                Entrypoint.EnsureSuccessResponse("DevideidImporter_ErrCode=9\nDevideidImporter_ErrCode=1");
                Assert.True(Entrypoint.isUpn);
            }
            finally
            {
                // isUpn is static, so it is lowered here and no later test sees it raised.
                Entrypoint.isUpn = false;
            }
        }

        [Fact]
        public void TextsHashByEveryCharacter()
        {
            // The device's user_id is made of these hashes of its MAC addresses.
            Assert.Equal(new SHA1Managed().ComputeHash(Encoding.ASCII.GetBytes("00:11:22:33:44:55")), "00:11:22:33:44:55".Hash());
            Assert.NotEqual("日本".Hash(), "中国".Hash());
        }

        [Fact]
        public void CaCertificatesAreParsedFromJson()
        {
            // Each entry's pem holds base64 DER with no PEM armour lines.
            var certificates = CertificateParser.Parse("[{\"pem\": \"" + CaDer + "\", \"name\": \"Rule CA\"}]");
            Assert.Equal("CN=Rule CA", Assert.Single(certificates.Cast<X509Certificate2>()).Subject);
            Assert.Throws<FormatException>(() => CertificateParser.Parse("[{\"pem\": \"not base64!\"}]"));
            Assert.Throws<FormatException>(() => CertificateParser.Parse("[{\"name\": \"no pem\"}]"));
            // The service's error body is not JSON and fails the same way as a bad entry.
            Assert.Throws<FormatException>(() => CertificateParser.Parse("DevideidImporter_ErrCode=1"));
        }

        [Fact]
        public void LogLinesCarryTimeAndLevel()
        {
            // The Guid folder does not exist yet, so the listener has to create it.
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + "/CydeTec.log");
            var listener = new CustomTraceListener(file);
            listener.TraceEvent(null, "t", TraceEventType.Error, 0, "code {0}", 100);
            // With no arguments the message is written as it stands, braces and all.
            listener.TraceEvent(null, "t", TraceEventType.Information, 0, "braces {0} kept");
            listener.TraceEvent(null, "t", TraceEventType.Warning, 0, "warned");
            listener.Close();
            var lines = File.ReadAllLines(file);
            // Level tags are padded to four characters, so "ERR " lines up with "INFO".
            Assert.EndsWith("GMT [ERR ] code 100", lines[0]);
            Assert.EndsWith("GMT [INFO] braces {0} kept", lines[1]);
            Assert.EndsWith("GMT [WARN] warned", lines[2]);
            // The first 29 characters hold a timestamp that parses together with its offset.
            Assert.True(DateTimeOffset.TryParse(lines[0].Substring(0, 29), out _));
        }
    }
}
