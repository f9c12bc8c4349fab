using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using EVTAREL.Scheduler.Services;
using Xunit;

namespace EVTAREL.Scheduler.Tests.Scheduler.Cloud
{
    /// <summary>
    /// Starts the backend stand-in for the cloud tests the way README does (stubs/Server/start.sh: build, certificate
    /// trusted for mono, start) on a free port with a data folder of its own, and signs a new user in the way the
    /// add-in's sign-in does: LicenseApiClient.SuiteLoginAsync, then LicenseService.SaveSuiteAuthResult into a vault
    /// folder of the tests. The server refuses the desktop seat, so the session is signed in without one.
    /// </summary>
    public sealed class CloudServer : IDisposable
    {
        public const string Username = "site-planner";
        private readonly string _script;
        private readonly string _dataDir;
        private readonly IDisposable _vault;

        public string Url { get; }
        /// <summary>The server's stored state (state.json), for what no route reads back.</summary>
        public string StoredState => File.ReadAllText(Path.Combine(_dataDir, "state.json"));
        public string VaultDir { get; }
        public SuiteAuthResult Login { get; }

        public CloudServer()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (dir != null && !File.Exists(Path.Combine(dir, "stubs", "Server", "start.sh"))) dir = Path.GetDirectoryName(dir);
            if (dir == null) throw new InvalidOperationException("stubs/Server/start.sh not found above " + AppDomain.CurrentDomain.BaseDirectory);
            _script = Path.Combine(dir, "stubs", "Server", "start.sh");

            // A data folder per test process (two runs at once, e.g. both developers of this worktree, must not share
            // the stored state or the pid file); the certificate is made and trusted once and copied into it.
            string certDir = Path.Combine(Path.GetTempPath(), "evtarel-sched-tests", "server");
            _dataDir = Path.Combine(Path.GetTempPath(), "evtarel-sched-tests", "server-" + Process.GetCurrentProcess().Id);
            if (Directory.Exists(_dataDir)) Directory.Delete(_dataDir, true);
            Directory.CreateDirectory(_dataDir);
            foreach (string pem in new[] { "cert.pem", "key.pem" })
                if (File.Exists(Path.Combine(certDir, pem))) File.Copy(Path.Combine(certDir, pem), Path.Combine(_dataDir, pem));

            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            string output = RunScript(port.ToString());
            Url = "https://127.0.0.1:" + port;
            Assert.Contains(Url, output);
            if (!File.Exists(Path.Combine(certDir, "cert.pem")))
            {
                Directory.CreateDirectory(certDir);
                foreach (string pem in new[] { "key.pem", "cert.pem" }) File.Copy(Path.Combine(_dataDir, pem), Path.Combine(certDir, pem), true);
            }

            VaultDir = Path.Combine(Path.GetTempPath(), "evtarel-sched-tests", "vault-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(VaultDir);
            _vault = SuiteSessionVault.BeginDirOverrideForTests(VaultDir);
            Login = LicenseApiClient.SuiteLoginAsync(Url, Username, "any-password",
                MachineFingerprintService.GetMachineId(), MachineFingerprintService.GetMachineName(), MachineFingerprintService.GetOsInfo()).GetAwaiter().GetResult();
            LicenseService.SaveSuiteAuthResult(Login, Url, notifyPeer: false);
            LicenseService.Instance.ValidateLicense(true);
        }

        public string Token => CloudSyncApiClient.GetEffectiveAuth().Item2;

        private string RunScript(string argument)
        {
            var start = new ProcessStartInfo("bash", "\"" + _script + "\" " + argument)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            start.EnvironmentVariables["EVTAREL_SERVER_DATA"] = _dataDir;
            using (var process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd();
                string error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0) throw new InvalidOperationException("start.sh " + argument + " failed: " + output + error);
                return output;
            }
        }

        public void Dispose()
        {
            _vault.Dispose();
            RunScript("stop");
            try { Directory.Delete(_dataDir, true); } catch (IOException) { }
        }
    }

    // Not beside other tests: the dialogs read the add-in object (Globals), which other tests set too.
    [CollectionDefinition("Cloud", DisableParallelization = true)]
    public sealed class CloudCollection : ICollectionFixture<CloudServer> { }
}
