/*
 * Checks which compliance providers the service picks from the installation settings. Every test
 * runs in a fresh domain through ComposedProgram.RunInstalled with a chosen device flag,
 * compliant-software flag and licence directory. It composes the program there, calls Initialize
 * and asks the service for providers by interface. Without compliant software, or on the
 * instrument without a licence, the default authenticator and authorizer serve. Off the instrument
 * with compliant software the OLSS providers serve even though Initialize throws. The remaining
 * tests check that those providers refuse sign-in, hold audit entries and fail settings loads.
 */
using System.IO;
using System.Security;
using MIRONO.Infrastructure.Exceptions;
using MIRONO.Infrastructure.Interfaces.Services;
using Mirono.Services.Security;
using Xfe.Services.Compliance.OLSS;
using Xunit;

namespace Xfe.Services.Compliance.Tests
{
    public class XfeComplianceServiceTests
    {
        [Fact]
        public void WithoutCompliantSoftware_TheXfeProvidersServe()
        {
            ComposedProgram.RunInstalled(() =>
            {
                using (var program = new ComposedProgram())
                {
                    var compliance = program.Compliance;
                    // Under these settings Initialize must complete without throwing before the
                    // providers are read.
                    compliance.Initialize();

                    Assert.IsType<DefaultAuthenticator>(compliance.Get<IAuthenticateUsers>());
                    Assert.IsType<DefaultAuthorizer>(compliance.Get<IAuthorizeUsers>());
                    // The default set offers no initialization provider, so Get returns null
                    // rather than throwing.
                    Assert.Null(compliance.Get<IProvideInitialization>());
                }
            }, onDevice: false, useCompliantSoftware: false);
        }

        [Fact]
        public void OffTheInstrumentWithCompliantSoftware_TheOlssProvidersServe_AndInitializeStopsWithoutSharedServices()
        {
            ComposedProgram.RunInstalled(() =>
            {
                using (var program = new ComposedProgram())
                {
                    var compliance = program.Compliance;

                    // This machine has no shared services installed, so the OLSS initializer refuses.
                    Assert.Throws<ComplianceConfigurationException>(() => compliance.Initialize());

                    // The failed Initialize still leaves the OLSS providers in place, so Get
                    // answers after the exception.
                    Assert.IsType<OpenLabSharedServicesAuthenticator>(compliance.Get<IAuthenticateUsers>());
                    Assert.IsType<OpenLabSharedServicesAuthorizer>(compliance.Get<IAuthorizeUsers>());
                    Assert.IsType<OpenLabStorageProvider>(compliance.Get<IProvideStorage>());
                    // The licence is checked on an instrument only.
                    Assert.Null(((ILicenseUsage)compliance).License);
                }
            }, onDevice: false, useCompliantSoftware: true);
        }

        [Fact]
        public void OlssSignIn_IsRefusedOnTheStandIn()
        {
            ComposedProgram.RunInstalled(() =>
            {
                using (var program = new ComposedProgram())
                {
                    var compliance = program.Compliance;
                    // Initialize fails as in the previous test, and the OLSS authenticator is
                    // still handed out afterwards.
                    Assert.Throws<ComplianceConfigurationException>(() => compliance.Initialize());
                    var authenticator = compliance.Get<IAuthenticateUsers>();

                    var password = new SecureString();
                    foreach (var c in "Secret-1") password.AppendChar(c);

                    // A full set of credentials is refused.
                    Assert.False(authenticator.Login("scientist", password, "LAB"));
                    // A null user, password and domain return false instead of throwing.
                    Assert.False(authenticator.Login(null, null, null));
                    Assert.False(authenticator.IsLoggedIn);
                    // After both refusals no session exists: IsLoggedIn is false and no user name
                    // is recorded.
                    Assert.Null(authenticator.Username);
                }
            }, onDevice: false, useCompliantSoftware: true);
        }

        [Fact]
        public void OnTheInstrumentWithoutLicence_TheXfeProvidersServe()
        {
            // A new empty directory under the temp path gives the service a licence folder with
            // nothing in it. It is created outside the test domain and reaches the service through
            // the LicenseDirectory setting.
            var emptyLicenseDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            ComposedProgram.RunInstalled(() =>
            {
                using (var program = new ComposedProgram())
                {
                    var compliance = program.Compliance;
                    // On the instrument, compliant software with no licence lets Initialize
                    // succeed and falls back to the default providers.
                    compliance.Initialize();

                    Assert.Null(((ILicenseUsage)compliance).License);
                    Assert.IsType<DefaultAuthenticator>(compliance.Get<IAuthenticateUsers>());
                }
            }, onDevice: true, useCompliantSoftware: true, licenseDirectory: emptyLicenseDirectory);
            Directory.Delete(emptyLicenseDirectory);
        }

        [Fact]
        public void OlssAuditEntries_BeforeSignIn_AreHeldNotSent()
        {
            ComposedProgram.RunInstalled(() =>
            {
                using (var program = new ComposedProgram())
                {
                    var compliance = program.Compliance;
                    Assert.Throws<ComplianceConfigurationException>(() => compliance.Initialize());

                    // Sending needs a connection, which no one has: an entry that was sent would throw.
                    compliance.Get<IProvideAuditTrail>().AddAuditTrailEntry("Assay opened", "before sign-in");
                }
            }, onDevice: false, useCompliantSoftware: true);
        }

        [Fact]
        public void OlssSettings_WithoutConnection_ReportTheInstrumentConfigurationMissing()
        {
            ComposedProgram.RunInstalled(() =>
            {
                using (var program = new ComposedProgram())
                {
                    var compliance = program.Compliance;
                    Assert.Throws<ComplianceConfigurationException>(() => compliance.Initialize());

                    // With no connection, Load throws XfeMissingInstrumentException rather than
                    // returning empty settings.
                    Assert.Throws<XfeMissingInstrumentException>(() => compliance.Get<IProvideSettings>().Load());
                }
            }, onDevice: false, useCompliantSoftware: true);
        }
    }
}
