using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Lorveren.Importer.Tests
{
    /// <summary>
    /// Each import job against the stand-in service (and squid), calling the library as MainWin,
    /// Program and the dialogs call it.
    /// </summary>
    public class ImportJobTests
    {
        /// <summary>
        /// A new Guid for every run keeps certificates from earlier runs out of the stores, so the
        /// exact counts asserted below hold.
        /// </summary>
        static ImportJobTests()
        {
            // Mono keeps the current user's certificate stores and keys under XDG_CONFIG_HOME: the
            // tests keep theirs in a folder of their own.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Path.GetTempPath(), "lorveren-tests-" + Guid.NewGuid()));
        }

        /// <summary>
        /// xUnit makes a new instance for every test, so these process-wide statics start each test
        /// alike; otherwise isUpn would stay raised after the auth-code test.
        /// </summary>
        public ImportJobTests()
        {
            Entrypoint.isUpn = false;
            // Puts back the system proxy as the process-wide default, whatever an earlier import
            // left there.
            WebRequest.DefaultWebProxy = WebRequest.GetSystemWebProxy();
        }

        /// <summary>Reads the settings and sets what Program sets from them.</summary>
        static SettingProperties Configure(string host, StandIn service)
        {
            var settings = SettingProperties.CheckSettingProperties(RuleTests.Settings("http://" + host + ":" + service.Port));
            RetryableRequest.maxRetryCount = int.Parse(settings.MaxRetryCount);
            RetryableRequest.initialWaitTimeSecond = int.Parse(settings.InitialWaitTimeSecond);
            // The setting is in seconds and the request timeout in milliseconds: "10" becomes
            // 10000.
            WebRequestExtensions.httpWebRequestTimeout = int.Parse(settings.HttpWebRequestTimeout) * 1000;
            return settings;
        }

        static CertificateIdentifier Interactive()
        {
            // Even with root "0", the interactive job installs the CA into Root, as the first test
            // checks.
            return new CertificateIdentifier { AssetManagementTool = "0", InstallRootCertificate = "0" };
        }

        static CertificateIdentifier AssetManagement(params string[] args)
        {
            // The leading "1" is the tool flag. The fields then follow in order: organization,
            // unit, site, CA/policy, proxy, proxy user, proxy password, root flag.
            var input = CertificateIdentifier.updateConfigFromArgs(new[] { "1" }.Concat(args).ToArray(), new CertificateIdentifier());
            input.AssetManagementTool = "1";
            // Without an eighth field the null becomes "0", so no root certificate is installed.
            input.InstallRootCertificate = input.InstallRootCertificate ?? "0";
            return input;
        }

        static int InStore(StoreName name, X509FindType type, string value)
        {
            var store = new X509Store(name, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            // With validOnly false, certificates whose chain does not validate are counted too,
            // such as a CA not yet in Root.
            var found = store.Certificates.Find(type, value, false).Count;
            store.Close();
            return found;
        }

        static bool InStore(StoreName name, X509Certificate2 certificate)
        {
            return InStore(name, X509FindType.FindByThumbprint, certificate.Thumbprint) > 0;
        }

        static X509Certificate2 ServiceCa(SettingProperties settings)
        {
            return Entrypoint.RetrieveCACertificates(settings.CaCert, Interactive())[0];
        }

        [Fact]
        public void InteractiveImportInstallsDeviceAndCaCertificates()
        {
            using (var service = StandIn.Service())
            {
                var settings = Configure("localhost", service);
                // FindBySubjectName also matches part of a subject, so a random id keeps other
                // certificates out of this count.
                var requestId = "R" + new Random().Next(100000);
                var result = Entrypoint.Execute("S1|CA1|UCS_POLICY|" + requestId, Interactive(), settings);

                Assert.Equal(requestId, result.InstalledCertificate);
                Assert.Equal(1, InStore(StoreName.My, X509FindType.FindBySubjectName, requestId));
                Assert.True(InStore(StoreName.Root, ServiceCa(settings)));
                // The trailing space stops a longer result code that begins with 0 from matching.
                Assert.True(service.Printed("req_id=" + requestId + " import_result=0 "));
            }
        }

        [Fact]
        public void AssetManagementImportTakesTheRequestIdFromTheDownload()
        {
            using (var service = StandIn.Service())
            {
                var settings = Configure("localhost", service);
                var input = AssetManagement("Org", "Unit", "S1", "CA1/UCS_POLICY");
                Assert.Equal("AM1", Entrypoint.Execute("", input, settings).InstalledCertificate);
                // Execute writes the downloaded request id back into the input.
                Assert.Equal("AM1", input.RequestId);
                Assert.True(service.Printed("req_id=AM1 import_result=0 "));
                Assert.False(InStore(StoreName.Root, ServiceCa(settings)));

                // Empty fifth to seventh fields leave the proxy and its sign-in unset; the eighth
                // turns on the root install.
                var withRoot = AssetManagement("Org", "Unit", "S1", "CA1/UCS_POLICY", "", "", "", "1");
                // Each download from the same service gets the next id, AM1 then AM2.
                Assert.Equal("AM2", Entrypoint.Execute("", withRoot, settings).InstalledCertificate);
                Assert.True(InStore(StoreName.Root, ServiceCa(settings)));
            }
        }

        [Fact]
        public void AuthCodeIsAskedForAndChecked()
        {
            using (var service = StandIn.Service("--auth-code 4321"))
            {
                var settings = Configure("localhost", service);
                var input = CertificateIdentifier.Parse("S1|CA1|UCS_POLICY|U1");
                input.AssetManagementTool = "0";
                var session = Entrypoint.Greeting(settings.Greeting, input, Entrypoint.UserAgent);
                var pin = PinGenerator.GeneratePin(10);

                // Entrypoint opens FrmInputAuthCode here, which calls RetrieveDeviceCertificate4UPN.
                Assert.Null(Entrypoint.RetrieveDeviceCertificate(settings.DeviceKey, session, input, settings.UserPassword, pin, settings.Error, settings.SessionError, true));
                // No certificate came back because the service asked for a code, and that raises
                // isUpn.
                Assert.True(Entrypoint.isUpn);
                // A wrong code fails with UserAuthenticationFailure but leaves the session open
                // for the right code below.
                var wrong = Assert.Throws<ImportException>(() => Entrypoint.RetrieveDeviceCertificate4UPN(settings.DeviceKey, session, "user_authenticate", "0000", pin, settings.Error, settings.SessionError, true));
                Assert.Equal(ImportErrorCode.UserAuthenticationFailure, wrong.ErrorCode);
                var device = Entrypoint.RetrieveDeviceCertificate4UPN(settings.DeviceKey, session, "user_authenticate", "4321", pin, settings.Error, settings.SessionError, true);
                Assert.Equal("U1", device[0].GetCertificateCN());
            }
            // The next import starts afresh: a request that needs no code is installed at once.
            using (var service = StandIn.Service())
            {
                Assert.Equal("U2", Entrypoint.Execute("S1|CA1|UCS_POLICY|U2", Interactive(), Configure("localhost", service)).InstalledCertificate);
            }
        }

        [Fact]
        public void BusyServiceIsRetriedUpToTheLimit()
        {
            // The settings allow two retries.
            using (var service = StandIn.Service("--busy 3"))
            {
                // With --busy 3 the service stays busy through the first try and both retries.
                var result = Entrypoint.Execute("S1|CA1|UCS_POLICY|B1", Interactive(), Configure("localhost", service));
                Assert.Equal(ImportErrorCode.RetryLimitError, result.ErrorData.ErrorCode);
            }
            using (var service = StandIn.Service("--busy 2"))
            {
                // With two busy answers, the second retry gets through.
                Assert.Equal("B2", Entrypoint.Execute("S1|CA1|UCS_POLICY|B2", Interactive(), Configure("localhost", service)).InstalledCertificate);
            }
        }

        [Fact]
        public void AssetManagementSignsInToTheProxy()
        {
            // Mono sends no loopback URL through a proxy, so the service is named by host name.
            using (var service = StandIn.Service())
            using (var proxy = StandIn.Proxy())
            {
                var settings = Configure(Dns.GetHostName(), service);
                Func<string[], ImportResult> throughProxy = user => Entrypoint.Execute("", AssetManagement(new[] { "Org", "", "S1", "CA1/UCS_POLICY", "127.0.0.1:" + proxy.Port }.Concat(user).ToArray()), settings);

                Assert.Equal("AM1", throughProxy(new[] { "lorveren", "proxy-secret" }).InstalledCertificate);
                Assert.Equal(ImportErrorCode.ProxyAuthenticateError, throughProxy(new[] { "lorveren", "wrong" }).ErrorData.ErrorCode);
                // Giving no credentials at all is refused the same way as giving wrong ones.
                Assert.Equal(ImportErrorCode.ProxyAuthenticateError, throughProxy(new string[0]).ErrorData.ErrorCode);
                // Refused sign-ins stop at squid, so only the accepted one reaches the service and
                // /greeting is logged once.
                Assert.Single(service.Output.Split('\n'), line => line.Contains("/greeting"));
            }
        }

        [Fact]
        public void StoresTakeEachCertificateOnceAndGiveTheCaBack()
        {
            var ca = new X509Certificate2Collection(new X509Certificate2(Convert.FromBase64String(RuleTests.CaDer)));
            // With the tool flag "1" and root "0", the CA stays out of Root.
            CertificateInstaller.InstallDeviceCertificate(ca, StoreLocation.CurrentUser, "1", "0");
            Assert.False(InStore(StoreName.Root, ca[0]));

            CertificateInstaller.InstallDeviceCertificate(ca, StoreLocation.CurrentUser, "0", "0");
            CertificateInstaller.InstallRootCertificates(ca, StoreLocation.CurrentUser);
            // Exactly one copy is expected, whichever of the two calls put it there.
            Assert.Equal(1, InStore(StoreName.Root, X509FindType.FindByThumbprint, ca[0].Thumbprint));

            // Taking the CA back out leaves Root as the other tests expect to find it.
            CertificateInstaller.RemoveRootCertificates(ca, StoreLocation.CurrentUser);
            Assert.False(InStore(StoreName.Root, ca[0]));
        }
    }
}
