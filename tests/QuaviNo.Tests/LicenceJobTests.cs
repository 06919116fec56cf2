/*
 * Drives each licence job through a fresh LicenceRun and checks both the error its worker posts
 * and what reached the activation server. A job must fail before the right request or at it.
 * Refusals and failed key checks are the expected outcomes, and the tests pin the message text,
 * which requests were sent, and whether the licence file and saved settings changed. The MAC test
 * instead compares SharedData's adapter list with the addresses under /sys/class/net.
 */
using QuaviNo.Properties;
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace QuaviNo.Tests
{
    /// <summary>
    /// Each job as its window starts it, behind the licence checks that stay in force: the helper
    /// answers FAIL to every key and the activation server refuses every request.
    /// </summary>
    public class LicenceJobTests
    {
        [Fact]
        public void MacModeListsThisMachinesAdapters()
        {
            // Builds the expected set in the same format, with the colons removed and the hex
            // upper-cased.
            string[] known = Directory.GetDirectories("/sys/class/net")
                .Select(adapter => File.ReadAllText(Path.Combine(adapter, "address")).Trim().Replace(":", "").ToUpperInvariant())
                .ToArray();

            string[] entries = SharedData.GetMacAddressesHex().Split(' ');

            // An empty adapter list splits into one empty entry, so this fails when no adapter is
            // found.
            Assert.NotEmpty(entries[0]);
            Assert.DoesNotContain("000000000000", entries); // loopback
            Assert.All(entries, entry =>
            {
                Assert.Matches("^[0-9A-F]{12}$", entry);
                Assert.Contains(entry, known);
            });
        }

        [Fact]
        public void LoginActivationIsRefusedWithTheServersMessage()
        {
            using LicenceRun run = new LicenceRun();
            run.wa.regEmail = "ada.l@example.com";
            run.wa.regPassword = "secret";
            run.wa.regComputerName = "studio";

            run.wa.LoginRegister();

            // The worker's error joins a fixed prefix with the msg text of the refusal, which
            // names the event that was sent.
            Assert.Equal("Registration Failed!\nThe activation server refused LOGIN.", run.completions.Wait().Error.Message);
            var (path, body) = Assert.Single(run.server.requests);
            Assert.Equal("/Activate/Login", path);
            Assert.StartsWith("event_name=LOGIN&", body);
            // The email is percent-encoded, including the dot and the at sign, inside
            // tilde-delimited fields.
            Assert.Contains("~email:ada%2El%40example%2Ecom~", body);
        }

        [Fact]
        public void RegistrationFileActivationStopsAtTheKeyCheckOrAtCorruptFields()
        {
            using (LicenceRun run = new LicenceRun())
            {
                run.wa.legacyFkvPath = run.Pack(Path.Combine(run.dir, "user.fkv"), LicenceRun.Licence);
                run.wa.FkvRegister();
                Assert.Equal("Failed during check of license file!\nLicense file is not valid! Key check failed.",
                    run.completions.Wait().Error.Message);
                // The key check fails before the server is contacted.
                Assert.Empty(run.server.requests);
            }
            using (LicenceRun run = new LicenceRun())
            {
                // Dropping the key field makes the fields check fail instead of the key check.
                string noKey = LicenceRun.Licence.Replace("<key>ABCD-1234</key>", "");
                run.wa.legacyFkvPath = run.Pack(Path.Combine(run.dir, "user.fkv"), noKey);
                run.wa.FkvRegister();
                Assert.Equal("Failed during check of license file!\nLicense file has corrupt fields!",
                    run.completions.Wait().Error.Message);
            }
        }

        [Fact]
        public void DeactivationIsRefusedAndNeedsALicence()
        {
            using (LicenceRun run = new LicenceRun())
            {
                run.Pack(run.BundleLicencePath, LicenceRun.Licence);
                run.wa.Deregister();
                Assert.Equal("Registration Failed!\nThe activation server refused DEACTIVATE.", run.completions.Wait().Error.Message);
                // A refused deactivation leaves the licence file in place.
                Assert.True(File.Exists(run.BundleLicencePath));
                // The licence's notification value is sent as the payment id.
                Assert.Contains("~payment_id:4711", Assert.Single(run.server.requests).body);
            }
            using (LicenceRun run = new LicenceRun())
            {
                run.wa.Deregister();
                // Without a bundle licence the job stops when it reads the file and sends nothing.
                Assert.Equal("Failed to read license file: No such file!", run.completions.Wait().Error.Message);
                Assert.Empty(run.server.requests);
            }
        }

        [Fact]
        public void InfoReadsTheBundleLicence()
        {
            using (LicenceRun run = new LicenceRun())
            {
                // With no licence file, GatherInfo returns false.
                Assert.False(run.wa.GatherInfo());
            }
            using (LicenceRun run = new LicenceRun())
            {
                run.Pack(run.BundleLicencePath, LicenceRun.Licence);
                Assert.True(run.wa.GatherInfo());
                Assert.Equal("Ada Lovelace", run.wa.GetUserName());
                Assert.Equal("Analytical Engines", run.wa.GetUserCompany());
                // A licence at the bundle path reports as a bundle licence.
                Assert.Equal("Bundle License", run.wa.GetUserLicenseType());
                Assert.Equal("4711", run.wa.GetUserPaymentID());
                // Add-ons stored with a pipe between them are shown joined by a comma and a space.
                Assert.Equal("Grain, Halation", run.wa.GetUserAddons());
            }
        }

        [Fact]
        public void PulseWritesItsResultAndCountsOfflineUses()
        {
            using (LicenceRun run = new LicenceRun())
            {
                run.wa.Pulse();
                Assert.Equal(WebActivation.PulseResult.NO_REG, run.wa.pulseResult);
                // Even without a licence the pulse writes its result file to the temp folder and
                // saves that file's name as last_pulse.
                Assert.Contains("<result>NO_REG</result>", File.ReadAllText(Path.Combine(Path.GetTempPath(), run.wa.pulseFileName)));
                Settings.Default.Reload();
                Assert.Equal(run.wa.pulseFileName, Settings.Default.last_pulse);
                Assert.Empty(run.server.requests);
            }
            using (LicenceRun run = new LicenceRun())
            {
                run.Pack(run.BundleLicencePath, LicenceRun.Licence);
                run.wa.Pulse();
                Assert.Equal(WebActivation.PulseResult.NO_REG, run.wa.pulseResult);
                // A refused pulse removes the bundle licence.
                Assert.False(File.Exists(run.BundleLicencePath));
                Assert.StartsWith("event_name=PULSE&", Assert.Single(run.server.requests).body);
            }
            using (LicenceRun run = new LicenceRun())
            {
                run.Pack(run.BundleLicencePath, LicenceRun.Licence);
                run.server.Dispose();
                Settings.Default.offline_use = 2;
                run.wa.Pulse();
                Assert.Equal(WebActivation.PulseResult.CONNECTION_ERROR, run.wa.pulseResult);
                Settings.Default.Reload();
                // An unreachable server counts one more offline use, so 2 becomes 3, and the
                // licence is kept.
                Assert.Equal(3, Settings.Default.offline_use);
                Assert.True(File.Exists(run.BundleLicencePath));
            }
        }
    }
}
