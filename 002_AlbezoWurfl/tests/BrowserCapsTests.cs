/*
 * Tests the conversions between Wurfl data and ASP.NET browser-capability definitions. In one
 * direction, a device found by user agent is mapped to browserCaps property values; the mapper can
 * explain which devices and capabilities a value came from, and can dump the device as a
 * browserCaps case. In the other direction, a flat browserCaps file is read into devices, and
 * their properties are compared with a Wurfl device and sorted into values that already agree and
 * values that would change. Each test works on its own TestData copy, so edits to the index stay
 * local.
 */
using System;
using System.IO;
using System.Xml;
using Albezo.Wurfl;
using Albezo.Wurfl.BrowserCaps;
using Xunit;

namespace Albezo.Wurfl.Tests
{
    public class BrowserCapsTests
    {
        [Fact]
        public void MapperComputesBrowserCapsFromWurfl()
        {
            using (TestData data = new TestData())
            {
                WurflIndex index = data.Load();
                // Values are derived from Wurfl capabilities rather than copied. For example, a
                // depth of 24 corresponds to a color count of 16777216, which is 2 to the 24th, as
                // the comparison test below shows.
                Wurfl2BrowserCapsMapper xhtml = new Wurfl2BrowserCapsMapper(index, "NokiaN92-2");
                Assert.Equal("xhtml-mp", xhtml["preferredRenderingType"]);
                Assert.Equal("application/vnd.wap.xhtml+xml", xhtml["preferredRenderingMime"]);
                Assert.Equal("24", xhtml["screenBitDepth"]);
                Assert.Equal("image/jpeg", xhtml["preferredImageMime"]);
                Assert.Equal("true", xhtml["tables"]);
                Assert.Equal("true", xhtml["supportsWtai"]);
                Assert.Equal("320", xhtml["screenPixelsWidth"]);
                Assert.Equal("N92", xhtml["model_name"]);
                Assert.Null(xhtml["no_such_capability"]);
                Assert.Equal("xhtml", xhtml.Class);
                Assert.Equal(WurflLooseMatch.MatchQuality.EXACT, xhtml.Quality);
                // The chain is expected to list each device with the files that define it,
                // starting with the device's own base-file and patch entries, then its fallback.
                Assert.StartsWith("  +  wurfl.xml:nokia_n92_ver1 / patch.xml:nokia_n92_ver1  +  wurfl.xml:nokia_generic_series60", xhtml.GetInheritance());
                // GetDeps names the single capability this property is computed from, with its
                // current value.
                Assert.Equal("  +  wurfl.xml:nokia_n92_ver1.resolution_width=320", xhtml.GetDeps("screenPixelsWidth"));

                index.GetDeviceById("nokia_n92_ver1").Set("colors", "256");
                // The mapper reads the index live: 256 colors, which is 2 to the 8th, now gives a
                // depth of 8.
                Assert.Equal("8", xhtml["screenBitDepth"]);

                // A new device falling straight back to the generic device carries no markup of
                // its own, so the rendering type, MIME types and class switch to their WML
                // answers.
                index.GenericDevice.Inherit("wml_phone", "WmlPhone/1.0", false);
                Wurfl2BrowserCapsMapper wml = new Wurfl2BrowserCapsMapper(index, "WmlPhone/1.0");
                Assert.Equal("wml11", wml["preferredRenderingType"]);
                Assert.Equal("text/vnd.wap.wml", wml["preferredRenderingMime"]);
                Assert.Equal("image/vnd.wap.wbmp", wml["preferredImageMime"]);
                Assert.Equal("false", wml["tables"]);
                Assert.Equal("false", wml["requiresPhoneNumbersAsPlainText"]);
                Assert.Equal("0", wml["numberOfSoftkeys"]);
                Assert.Equal("wml", wml.Class);
            }
        }

        [Fact]
        public void DumpWritesABrowserCapsFileThatReadsBack()
        {
            using (TestData data = new TestData())
            {
                WurflIndex index = data.Load();
                Wurfl2BrowserCapsMapper mapper = new Wurfl2BrowserCapsMapper(index, "SAMSUNG-SGH-i900/1.0");
                // A property not computed from Wurfl; only the excel dump is expected to carry it
                // into the case, as the next assertion checks.
                mapper.AddBrowserCaps("mobileDeviceModel", "SGH-i900");
                // The excel form goes first: the reader refuses it, and the plain form that
                // follows it into caps.xml reads back.
                foreach (bool excel in new bool[] { true, false })
                {
                    StreamWriter writer = new StreamWriter(data["caps.xml"]);
                    Wurfl2BrowserCapsMapper.DumpPrefix(writer, excel, index);
                    mapper.Dump(writer, "^SAMSUNG\\-SGH\\-i900", "SAMSUNG-SGH-i900/1.0", excel);
                    Wurfl2BrowserCapsMapper.DumpPostfix(writer);
                    XmlDocument doc = new XmlDocument();
                    doc.Load(data["caps.xml"]);
                    // The ?. turns the plain dump's missing node into null for the comparison.
                    Assert.Equal(excel ? "SGH-i900" : null, doc.SelectSingleNode("//case/browserCaps/mobileDeviceModel")?.InnerText);
                    if (excel) Assert.Throws<ApplicationException>(() => new SimpleBrowserCapsReader(data["caps.xml"]));
                }
                SimpleBrowserCapsReader.Device device = new SimpleBrowserCapsReader(data["caps.xml"]).Devices[0];
                // The prefix is the anchored match with its backslash escapes removed and a slash
                // added.
                Assert.Equal("SAMSUNG-SGH-i900/", device.InitialSubstring);
                Assert.True(device.InitialSubstringMatch);
                // Read-back values are the ones the index produced for this agent, such as height
                // 400 and a depth of 16.
                Assert.Equal("400", device.props["screenPixelsHeight"]);
                Assert.Equal("xhtml", device.props["class"]);
                Assert.Equal("16", device.props["screenBitDepth"]);
            }
        }

        static SimpleBrowserCapsReader Read(TestData data, string cases)
        {
            // Wraps the cases in one filter under browserCaps and writes them to read.xml,
            // replacing what an earlier call wrote.
            return new SimpleBrowserCapsReader(data.Write("read.xml", "<browserCaps><filter>" + cases + "</filter></browserCaps>"));
        }

        [Fact]
        public void ReaderTakesFlatCasesAndRefusesTheRest()
        {
            using (TestData data = new TestData())
            {
                // One "name = value" per line: quotes around a value are dropped, and only the
                // first equals sign splits, so "url = a=b" keeps "a=b".
                SimpleBrowserCapsReader reader = Read(data, "<case match='^Nokia6600'>\n tables = \"true\"\n preferredRenderingType = wml12\n</case><case match='Nokia.*'>\n url = a=b\n</case>");
                Assert.Equal(2, reader.Devices.Length);
                Assert.Equal("Nokia6600/", reader.Devices[0].InitialSubstring);
                Assert.Equal("true", reader.Devices[0].props["tables"]);
                Assert.Equal("wml12", reader.Devices[0].props["preferredRenderingType"]);
                // A match without ^ gives a device that does not match by initial substring.
                Assert.False(reader.Devices[1].InitialSubstringMatch);
                Assert.Equal("a=b", reader.Devices[1].props["url"]);

                // Refused: a nested case, a line without an equals sign, and matches that use .*,
                // alternation or an optional character.
                Assert.Throws<ApplicationException>(() => Read(data, "<case match='^Nokia'><case match='^Nokia6600'>tables = true</case></case>"));
                Assert.Throws<ApplicationException>(() => Read(data, "<case match='^Nokia'>\n tables\n</case>"));
                foreach (string match in new string[] { "^Nokia.*", "^Nokia|^Sony", "^Nokia6600?" })
                    Assert.Throws<ApplicationException>(() => Read(data, "<case match='" + match + "'>\n tables = true\n</case>"));
            }
        }

        static BrowserCaps2WurflMapper Compare(TestData data, WurflIndex index, string props)
        {
            // Always compares against the same indexed device; the semicolons in props become the
            // line breaks the reader expects between properties.
            BrowserCaps2WurflMapper mapper = new BrowserCaps2WurflMapper(index.GetDeviceById("nokia_n92_ver1"));
            mapper.Map(Read(data, "<case match='^NokiaN92'>\n" + props.Replace(";", "\n") + "\n</case>").Devices[0]);
            return mapper;
        }

        [Fact]
        public void CompareSortsBrowserCapsIntoOkAndChange()
        {
            using (TestData data = new TestData())
            {
                WurflIndex index = data.Load();
                BrowserCaps2WurflMapper mapper = Compare(data, index,
                    "preferredRenderingType = xhtml-mp;preferredRenderingMime = application/vnd.wap.xhtml+xml;screenBitDepth = 24;" +
                    "preferredImageMime = image/gif;tables = TRUE;screenPixelsWidth = 320;screenPixelsHeight = 250;mobileDeviceModel = N92");
                // OK keeps the browserCaps text exactly as given, here TRUE, under the Wurfl
                // capability it maps to.
                Assert.Equal("TRUE", mapper.OK["xhtml_table_support"]);
                Assert.Equal("16777216", mapper.OK["colors"]);
                // preferredImageMime image/gif is expected to be recorded as the gif capability
                // set to true.
                Assert.Equal("true", mapper.OK["gif"]);
                Assert.Equal("html_wi_oma_xhtmlmp_1_0", mapper.OK["preferred_markup"]);
                Assert.Equal("application/vnd.wap.xhtml+xml", mapper.OK["xhtmlmp_preferred_mime_type"]);
                Assert.Equal("N92", mapper.OK["model_name"]);
                // Height 250 differs from the device's own value, so it is expected in Change and
                // through the indexer, not in OK.
                Assert.Equal("250", mapper.Change["resolution_height"]);
                Assert.Equal("250", mapper["resolution_height"]);
                Assert.Null(mapper.OK["resolution_height"]);

                // Values the mapping cannot express are rejected: a bit depth of 7, a PNG image
                // MIME and two rendering types.
                Assert.Throws<ArgumentException>(() => Compare(data, index, "screenBitDepth = 7"));
                Assert.Throws<ArgumentException>(() => Compare(data, index, "preferredImageMime = image/png"));
                Assert.Throws<ArgumentException>(() => Compare(data, index, "preferredRenderingType = chtml10"));
                Assert.Throws<ArgumentException>(() => Compare(data, index, "preferredRenderingType = html32"));
                BrowserCaps2WurflMapper empty = Compare(data, index, "");
                // A mapping that names an unknown Wurfl capability is expected to throw when it is
                // applied, not when it is built.
                Assert.Throws<ArgumentException>(() => new BrowserCaps2WurflMapper.OneToOneMapping("tables", "no_such_capability")
                    .Map(Read(data, "<case match='^NokiaN92'>\n tables = true\n</case>").Devices[0], empty));
            }
        }
    }
}
