/*
 * Checks the rules under the licence jobs without a server or helper: how FKVFile parses and
 * writes licence text and server responses, how notification XML becomes HTML, and how the
 * contents of one element are taken from XML text.
 */
using Xunit;

namespace QuaviNo.Tests
{
    /// <summary>
    /// The rules the licence jobs rest on: the licence text, the server's answers and its notices.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void LicenceTextRoundTripsAndWritesAddOnsOnlyWhenValidated()
        {
            FKVFile read = FKVFile.InitWithFileContents(LicenceRun.Licence);
            Assert.True(read.locked);
            Assert.Equal("20", read.softwareId);

            // While add-ons are not validated, ToString leaves the addons field out, and reparsing
            // that text compares equal to the original.
            string unvalidated = read.ToString();
            Assert.DoesNotContain("<addons>", unvalidated);
            FKVFile reread = FKVFile.InitWithFileContents(unvalidated);
            Assert.Null(reread.addons);
            Assert.True(read.Equals(reread));

            read.isAddonValidated = true;
            // Once add-ons are validated, the written text matches the input exactly, and equality
            // now tells the two apart.
            Assert.Equal(LicenceRun.Licence, read.ToString());
            Assert.False(read.Equals(reread));
            reread = FKVFile.InitWithFileContents(read.ToString());
            reread.isAddonValidated = true;
            Assert.True(read.Equals(reread));

            reread.key = "OTHER";
            Assert.False(read.Equals(reread));
        }

        [Fact]
        public void ServerResponseIsSplitOnItsSeparators()
        {
            FKVFile file = FKVFile.InitWithResponse("<activate>SUCCESS</activate><key>K</key>" +
                "<message>a2730f87d668c0a055a Ada RMS Engines RMS WIN RMS 10 RMS CM_BUNDLE RMS 1.0 RMS 02FC00000001 RMS 4711 z090sfdu0sd0f </message>" +
                "<addon_key>AK</addon_key><addon_message>Grain</addon_message>");
            // The fields come from the pieces between the RMS separators, in order; the leading
            // and trailing tokens are not among them.
            Assert.Equal(new[] { "Ada", "Engines", "WIN", "10", "CM_BUNDLE", "1.0", "02FC00000001", "4711" },
                new[] { file.name, file.company, file.platformTag, file.platformVersion, file.softwareTag, file.softwareVersion, file.macAddresses, file.paymentId });
            Assert.Equal("20", file.softwareId);
            Assert.True(file.locked);
            Assert.Equal("K", file.key);
            Assert.Equal("Grain", file.addons);

            // A message with too few pieces leaves the fields null and the file unlocked.
            FKVFile shortMessage = FKVFile.InitWithResponse("<key>K</key><message>Ada RMS Engines</message>");
            Assert.Null(shortMessage.name);
            Assert.False(shortMessage.locked);
        }

        [Fact]
        public void NotificationsBecomeHtml()
        {
            WebActivation wa = WebActivation.Instance;
            string xml = "<msg date=\"2026-12-01\" Title=\"New%20pack\" Detail=\"Get%20it%20%3d%20now\"/>" +
                "<msg Title=\"Second\"/>";
            // Each attribute is percent-decoded. A date becomes a paragraph, a title a heading and
            // a detail a paragraph, and missing attributes are skipped.
            Assert.Equal("<p>2026-12-01</p><h3>New pack</h3><p>Get it = now</p><h3>Second</h3>", wa.GetNotifications(xml));
            Assert.Equal("", wa.GetNotifications("<none/>"));
        }

        [Fact]
        public void XmlElementContentsAreNullWhenMissingOrEmpty()
        {
            // Only the first match is returned; an empty or unclosed element gives null, as a
            // missing one does.
            Assert.Equal("a", WebActivation.GetXmlElementContents("key", "<key>a</key><key>b</key>"));
            Assert.Null(WebActivation.GetXmlElementContents("key", "<name>a</name>"));
            Assert.Null(WebActivation.GetXmlElementContents("key", "<key></key>"));
            Assert.Null(WebActivation.GetXmlElementContents("key", "<key>a"));
        }
    }
}
