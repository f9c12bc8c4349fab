/*
 * Checks the sign-in and licence paths against the shared cloud server. The fixture's own login
 * holds a session without a desktop seat, so licence activation, the server key and voucher
 * redemption are all expected to be refused. The tests that change sign-in state do so inside
 * SuiteSessionVault.BeginDirOverrideForTests over a fresh temp directory. When that scope is
 * disposed, the fixture's session is expected to apply again, as the first test's last assert
 * checks.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using EVTAREL.Scheduler.Models;
using EVTAREL.Scheduler.Services;
using EVTAREL.Scheduler.UI;
using Microsoft.Win32;
using Xunit;

namespace EVTAREL.Scheduler.Tests.Scheduler.Cloud
{
    [Collection("Cloud")]
    public class SignInTests
    {
        private readonly CloudServer _server;
        public SignInTests(CloudServer server) { _server = server; }

        /// <summary>The sign-in gives a session without a desktop seat; licence, voucher and key routes refuse; sign-out ends the session.</summary>
        [Fact]
        public async Task SignIn_WithoutSeat_LicenceRefused_VoucherRefused_SignOutEndsTheSession()
        {
            // The fixture signed in before the test; its result must carry no desktop licence
            // token.
            Assert.True(_server.Login.Success);
            Assert.Equal(CloudServer.Username, _server.Login.Username);
            Assert.True(string.IsNullOrEmpty(_server.Login.DesktopLicenseToken));
            var licence = LicenseService.Instance.ValidateLicense(true);
            Assert.Equal(LicenseState.SignedInNoDesktopSeat, licence.State);
            // Item1 of the effective auth is the server URL in use.
            Assert.Equal(_server.Url, CloudSyncApiClient.GetEffectiveAuth().Item1);

            var activate = await LicenseApiClient.ActivateAsync(_server.Url, CloudServer.Username, "pw", MachineFingerprintService.GetMachineId(), "pc", "os");
            Assert.False(activate.Success);
            Assert.Null(await LicenseApiClient.FetchServerPublicKeyXmlAsync(_server.Url));
            var voucher = await LicenseApiClient.RedeemVoucherAsync(_server.Url, _server.Token, "evt-free-year");
            Assert.False(voucher.Item1);

            // A second sign-in in a vault of its own, then the Settings sign-out: revoke, then clear the vault.
            string dir = Path.Combine(Path.GetTempPath(), "evtarel-sched-tests", "vault-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            using (SuiteSessionVault.BeginDirOverrideForTests(dir))
            {
                var second = await LicenseApiClient.SuiteLoginAsync(_server.Url, "second-user", "pw", MachineFingerprintService.GetMachineId(), "pc", "os");
                // notifyPeer is false here as well as in the clear below.
                LicenseService.SaveSuiteAuthResult(second, _server.Url, notifyPeer: false);
                // The second user's token now takes precedence over the fixture's.
                Assert.Equal(second.AccessToken, CloudSyncApiClient.GetEffectiveAuth().Item2);
                await SuiteAuthCoordinator.RevokeDiscussSessionBestEffortAsync();
                LicenseService.ClearLicenseToken(notifyPeer: false);
                Assert.Equal(LicenseState.SignedOut, LicenseService.Instance.ValidateLicense(true).State);
                // URL and token are passed explicitly, with a forced refresh and no prompt, so the
                // revoked token itself must be refused by the server.
                await Assert.ThrowsAsync<UnauthorizedAccessException>(() =>
                    CloudSyncApiClient.GetProjectsAsync(_server.Url, second.AccessToken, forceRefresh: true, allowInteractivePrompt: false));
            }
            // Outside the override scope, the fixture's session is in force again.
            Assert.Equal(LicenseState.SignedInNoDesktopSeat, LicenseService.Instance.ValidateLicense(true).State);
        }

        /// <summary>A workspace change after another app recorded a sign-out in the shadow file leaves the session signed out.</summary>
        [Fact]
        public void WorkspaceChange_AfterShadowSignOut_StaysSignedOut()
        {
            string token = _server.Token;
            string dir = Path.Combine(Path.GetTempPath(), "evtarel-sched-tests", "vault-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            using (SuiteSessionVault.BeginDirOverrideForTests(dir))
            {
                SuiteSessionVault.WriteSignedIn(_server.Url, CloudServer.Username, "scheduler", accessToken: token);
                Assert.True(SuiteSessionVault.Read().SignedIn);
                // A shadow record marking the session signed out with an empty token, written as
                // coming from "discuss".
                SuiteSessionVault.WriteShadowAuthStateOnly(false, string.Empty, _server.Url, "discuss");
                // Changing the active workspace afterwards must not turn the session back on.
                SuiteSessionVault.UpdateActiveWorkspace("7", "Site A", CloudServer.Username);
                Assert.False(SuiteSessionVault.Read().SignedIn);
            }
        }

        /// <summary>A profile that never signed in (empty vault, no trial markers) is signed out on any date, as Settings shows.</summary>
        [Fact]
        public void FreshProfile_IsSignedOut() => Ui.Pump(() =>
        {
            string dir = Path.Combine(Path.GetTempPath(), "evtarel-sched-tests", "vault-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // The false argument makes the delete pass quietly when the key does not exist.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\EVTAREL.Scheduler\License", false);
            try
            {
                using (SuiteSessionVault.BeginDirOverrideForTests(dir))
                {
                    // The Settings form must show the signed-out label text among all its labels,
                    // searched through nested controls.
                    using (var settings = new SettingsForm())
                        Assert.Contains("License: " + LicenseConstants.SignedOut, Ui.All<Label>(settings).Select(l => l.Text));
                    Assert.Equal(LicenseState.SignedOut, LicenseService.Instance.CurrentLicense.State);
                }
            }
            finally
            {
                // Revalidated after the override scope ends so the cached licence state reflects
                // the fixture's session again.
                LicenseService.Instance.ValidateLicense(true);
            }
            // Ui.Pump takes a task-returning body, so this synchronous body returns a completed
            // task.
            return Task.CompletedTask;
        });
    }
}
