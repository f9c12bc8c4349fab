/*
 * The rules the setup's jobs rest on: the atomic upgrade rolls back when the artifact check
 * fails, bad install folders are refused, and the delta update's building blocks (delta-plan signature V3,
 * confined and bounded zip extraction) refuse what they must.
 */
extern alias setup;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using setup::EVTAREL.Scheduler.Setup;
using Xunit;

namespace EVTAREL.Scheduler.Tests.Setup
{
    [Collection("Setup")]
    public class SetupRuleTests
    {
        [Fact]
        public void FailedArtifactCheckRollsTheInstallBack()
        {
            using (var bed = new SetupTestBed())
            {
                // The first install succeeds, so the second one has an earlier state to roll back
                // to.
                InstallerCore.Install(null, false, false, false, bed.InstallDir);
                File.WriteAllText(Path.Combine(bed.PayloadDir, "EVTAREL.Scheduler.dll"), string.Empty);
                // The emptied dll fails the artifact check, and the extra file shows whether files
                // added during the upgrade are removed again.
                File.WriteAllText(Path.Combine(bed.PayloadDir, "Extra.dll"), "new");

                var ex = Assert.Throws<InvalidOperationException>(() => InstallerCore.Install(null, false, false, false, bed.InstallDir));

                Assert.Contains("EVTAREL.Scheduler.dll (empty)", ex.Message);
                // After the rollback the old dll content is back, the extra file is gone, and no
                // backup folder with the rollback prefix is left beside the install folder.
                Assert.Equal("payload of EVTAREL.Scheduler.dll", File.ReadAllText(Path.Combine(bed.InstallDir, "EVTAREL.Scheduler.dll")));
                Assert.False(File.Exists(Path.Combine(bed.InstallDir, "Extra.dll")));
                Assert.Empty(Directory.GetDirectories(Path.GetDirectoryName(bed.InstallDir), AtomicRollbackManager.BackupFolderPrefix + "*"));
            }

            // A partial payload lacks the screencast exe, so a fresh install fails its check and
            // leaves neither files nor an installed state.
            using (var bed = new SetupTestBed(fullPayload: false))
            {
                var ex = Assert.Throws<InvalidOperationException>(() => InstallerCore.Install(null, false, false, false, bed.InstallDir));

                Assert.Contains("EVTAREL.Screencast.exe (missing)", ex.Message);
                Assert.False(File.Exists(Path.Combine(bed.InstallDir, "EVTAREL.Scheduler.dll")));
                Assert.False(InstallerCore.GetInstalledVersionInfo().IsInstalled);
            }
        }

        [Fact]
        public void FailedInstallIntoAnEmptyChosenFolderKeepsTheFolder()
        {
            using (var bed = new SetupTestBed(fullPayload: false))
            {
                // The chosen folder exists and is empty before the install, and the failed install
                // must leave it existing and empty.
                Directory.CreateDirectory(bed.InstallDir);

                Assert.Throws<InvalidOperationException>(() => InstallerCore.Install(null, false, false, false, bed.InstallDir));

                Assert.True(Directory.Exists(bed.InstallDir));
                Assert.Empty(Directory.GetFileSystemEntries(bed.InstallDir));
            }
        }

        [Fact]
        public void BadInstallFoldersAreRefused()
        {
            using (var bed = new SetupTestBed())
            {
                var file = Path.Combine(bed.Root, "a-file");
                File.WriteAllText(file, "x");
                var real = Directory.CreateDirectory(Path.Combine(bed.Root, "real")).FullName;
                var link = Path.Combine(bed.Root, "link");
                // The link is created with ln and awaited, so it exists before the paths below use
                // it.
                Process.Start("ln", "-s \"" + real + "\" \"" + link + "\"").WaitForExit();

                // Each entry is refused: a blank path, the filesystem root, an existing file, a
                // path under a symbolic link, the user profile, and local app data with a trailing
                // separator.
                foreach (var bad in new[]
                {
                    "  ", Path.GetPathRoot(bed.Root), file, Path.Combine(link, "EVTAREL"),
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + Path.DirectorySeparatorChar
                })
                    Assert.Throws<ArgumentException>(() => InstallerCore.NormalizeAndValidateInstallDir(bad));
            }
        }

        [Fact]
        public void DeltaPlanSignatureV3AcceptsOnlyTheSignedPlanWithAStrongKey()
        {
            using (var rsa = new RSACryptoServiceProvider(2048))
            using (var other = new RSACryptoServiceProvider(2048))
            using (var weak = new RSACryptoServiceProvider(1024))
            {
                // An unrelated key comes first in the trusted list, so verification must still
                // succeed through the second key.
                var keys = new List<string> { other.ToXmlString(false), rsa.ToXmlString(false) };

                var plan = NewPlan();
                plan.SignatureV3 = Sign(rsa, plan);
                Assert.True(DeltaPlanCryptoAndZipGuard.VerifyDeltaPlanSignatureV3(plan, keys));

                // Changing BuildId after signing breaks the signature, so BuildId is part of the
                // signed payload.
                plan.BuildId = "b8";
                Assert.False(DeltaPlanCryptoAndZipGuard.VerifyDeltaPlanSignatureV3(plan, keys));

                plan = NewPlan();
                plan.SignatureV3 = Sign(rsa, plan);
                // Changing only a component hash also breaks it, so the component list is covered
                // too.
                plan.Components[0].Sha256 = new string('b', 64);
                Assert.False(DeltaPlanCryptoAndZipGuard.VerifyDeltaPlanSignatureV3(plan, keys));

                plan = NewPlan();
                plan.SignatureV3 = Sign(weak, plan);
                // A valid signature from a 1024-bit key is still rejected, even when that key is
                // the only trusted one.
                Assert.False(DeltaPlanCryptoAndZipGuard.VerifyDeltaPlanSignatureV3(plan, new List<string> { weak.ToXmlString(false) }));
            }
        }

        [Fact]
        public void ZipEntriesStayInsideTheTargetAndUnderTheByteCap()
        {
            using (var bed = new SetupTestBed())
            {
                // "a/../b" normalizes to a path inside the target, so it is accepted.
                Assert.Equal(Path.Combine(bed.InstallDir, "b"), AtomicRollbackManager.ValidateZipEntryPath(bed.InstallDir, "a/../b"));
                // A parent climb, a climb past the target after a step down, an absolute path and
                // a drive-relative path each throw.
                foreach (var evil in new[] { "../x", "a/../../x", "/etc/passwd", "C:x" })
                    Assert.Throws<InvalidOperationException>(() => AtomicRollbackManager.ValidateZipEntryPath(bed.InstallDir, evil));

                var zipPath = Path.Combine(bed.Root, "delta.zip");
                using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
                    foreach (var name in new[] { "one.bin", "two.bin" })
                        using (var s = zip.CreateEntry(name).Open())
                            s.Write(new byte[600], 0, 600);

                Directory.CreateDirectory(bed.InstallDir);
                long total = 0;
                using (var zip = ZipFile.OpenRead(zipPath))
                {
                    // The running total is passed by ref and rises to 600 after the first entry.
                    DeltaPlanCryptoAndZipGuard.ExtractZipEntryBounded(zip.GetEntry("one.bin"), Path.Combine(bed.InstallDir, "one.bin"), ref total, 1000);
                    // The copy lets the test see what the refused call does to the counter: 600 +
                    // 600 would exceed 1000, and the total stays at 600.
                    long totalBefore = total;
                    Assert.Throws<InvalidDataException>(() =>
                        DeltaPlanCryptoAndZipGuard.ExtractZipEntryBounded(zip.GetEntry("two.bin"), Path.Combine(bed.InstallDir, "two.bin"), ref totalBefore, 1000));
                    Assert.Equal(600, totalBefore);
                }
                Assert.Equal(600, new FileInfo(Path.Combine(bed.InstallDir, "one.bin")).Length);
                // The refused entry leaves no file behind.
                Assert.False(File.Exists(Path.Combine(bed.InstallDir, "two.bin")));
            }
        }

        /// <summary>
        /// Builds a new plan for each step, so every signature check starts from an unchanged plan.
        /// The signed and planned component share the same hash.
        /// </summary>
        private static DeltaUpdatePlanRecord NewPlan()
        {
            var sha = new string('a', 64);
            return new DeltaUpdatePlanRecord
            {
                Version = "2.17.0",
                BuildId = "b7",
                TargetSetupSha256 = new string('c', 64),
                ManifestSizeBytes = 1234,
                ManifestDownloadUrl = "https://localhost/manifest.json",
                ManifestChannel = "release",
                SignedComponents = new List<SignedManifestComponentItem>
                {
                    new SignedManifestComponentItem { Name = "scheduler", Sha256 = sha, SizeBytes = 42, DownloadUrl = "https://localhost/scheduler.zip" }
                },
                Components = new List<DeltaComponentPlanItem>
                {
                    new DeltaComponentPlanItem { Name = "scheduler", ZipPath = "scheduler.zip", Sha256 = sha, SizeBytes = 42 }
                }
            };
        }

        /// <summary>
        /// Signs as the verifier expects: the canonical V3 payload in UTF-8, hashed with SHA-256,
        /// signed with the RSA key and encoded as base64.
        /// </summary>
        private static string Sign(RSACryptoServiceProvider key, DeltaUpdatePlanRecord plan)
        {
            var payload = Encoding.UTF8.GetBytes(DeltaPlanCryptoAndZipGuard.BuildCanonicalV3SignaturePayload(plan));
            using (var sha = SHA256.Create())
                return Convert.ToBase64String(key.SignData(payload, sha));
        }
    }
}
