/*
 * Runs tests of the Wurfl configuration section and of the mobile-capabilities class inside a real
 * ASP.NET application domain. RunHosted builds a temporary application directory, writes a
 * Web.config that declares the section, copies the test assemblies into bin and creates the domain
 * with ApplicationHost. It then calls Host.Run across the domain boundary. Run installs an
 * HttpContext carrying the requested user agent and invokes a private static test method by name.
 * Failures come back as exception text, so the calling xUnit test only asserts that nothing came
 * back.
 */
using System;
using System.Collections;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Web;
using System.Web.Hosting;
using System.Xml;
using Albezo.Wurfl;
using Xunit;

namespace Albezo.Wurfl.Tests
{
    /// <summary>
    /// Each test runs inside an ASP.NET application domain made over a copy of data/, with a
    /// Web.config that holds the Wurfl.Caps section, and a request of its own.
    /// </summary>
    public class AspNetTests
    {
        /// <summary>
        /// Deriving from MarshalByRefObject lets the test domain call Run through a proxy; only a
        /// string crosses back, so assertion failures travel as text rather than as marshalled
        /// exceptions.
        /// </summary>
        public class Host : MarshalByRefObject
        {
            public string Run(string test, string userAgent)
            {
                try
                {
                    // Set before the test method runs, so any code that reads the current request
                    // sees this user agent.
                    HttpContext.Current = new HttpContext(new Request(userAgent));
                    // The name must match a private static parameterless method of AspNetTests;
                    // for any other name GetMethod returns null, and that exception is not a
                    // TargetInvocationException.
                    typeof(AspNetTests).GetMethod(test, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
                    return null;
                }
                catch (TargetInvocationException e)
                {
                    // Reflection wraps whatever the test throws; the inner exception's text, stack
                    // trace included, is what the caller's assertion shows.
                    return e.InnerException.ToString();
                }
            }
        }

        /// <summary>
        /// A request for Default.aspx with an empty query string whose output goes to a discarded
        /// StringWriter; only the User-Agent header is replaced.
        /// </summary>
        class Request : SimpleWorkerRequest
        {
            private readonly string userAgent;

            public Request(string userAgent) : base("Default.aspx", "", new StringWriter())
            {
                this.userAgent = userAgent;
            }

            public override string GetKnownRequestHeader(int index)
            {
                return index == HeaderUserAgent ? userAgent : base.GetKnownRequestHeader(index);
            }
        }

        static void RunHosted(string test, string userAgent)
        {
            using (TestData data = new TestData())
            {
                // The manifest path is relative to the application, and the section type resolves
                // from the Albezo.Wurfl assembly, which must therefore be in bin.
                data.Write("Web.config", "<configuration><configSections><section name='Wurfl.Caps' type='Albezo.Wurfl.WurflSectionHandler, Albezo.Wurfl' /></configSections><Wurfl.Caps manifest='manifest.xml' /></configuration>");
                Directory.CreateDirectory(data["bin"]);
                // Copies every DLL beside the test assembly, this one included, because the new
                // domain loads Host and the test methods from its own bin directory.
                foreach (string dll in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll"))
                    File.Copy(dll, Path.Combine(data["bin"], Path.GetFileName(dll)));
                // The domain is rooted at the TestData directory, so HttpRuntime.AppDomainAppPath
                // inside it, which AppFile uses, points there.
                Host host = (Host)ApplicationHost.CreateApplicationHost(typeof(Host), "/", data.Dir);
                Assert.Null(host.Run(test, userAgent));
            }
        }

        static WurflSection Section(string attributes)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<Wurfl.Caps " + attributes + " />");
            // Goes straight through the handler with a built element instead of Web.config, so
            // each test chooses its own attributes.
            return (WurflSection)new WurflSectionHandler().Create(null, null, doc.DocumentElement);
        }

        static string AppFile(string name)
        {
            return Path.Combine(HttpRuntime.AppDomainAppPath, name);
        }

        static string N92Columns(WurflSection section)
        {
            // Reads through section.Index on every call, so the result follows reloads of the
            // index.
            return section.Index.GetDeviceById("nokia_n92_ver1")["columns"].Value;
        }

        [Fact]
        public void ConfigSectionLoadsLazilyAndReloadsChangedFiles()
        {
            RunHosted("ConfigSection", "NokiaN92-2");
        }

        static void ConfigSection()
        {
            // A section with no manifest attribute is expected to be refused.
            Assert.Throws<ConfigurationException>(() => Section("autoReload='false'"));
            WurflSection section = Section("manifest='manifest.xml'");
            Assert.Equal("30", N92Columns(section));
            Assert.Same(section.Index, section.Index);

            ManualResetEvent changed = new ManualResetEvent(false);
            // The handler is attached before patch.xml is rewritten, and the wait allows 20
            // seconds for the change to be noticed.
            section.ManifestChanged += delegate { changed.Set(); };
            File.WriteAllText(AppFile("patch.xml"), File.ReadAllText(AppFile("patch.xml")).Replace("value=\"30\"", "value=\"33\""));
            Assert.True(changed.WaitOne(20000));
            Assert.Equal("33", N92Columns(section));

            section.Index.GetDeviceById("nokia_n92_ver1").Set("columns", "34");
            // Set changes only the in-memory device; SaveIndex is what writes the value into
            // patch.xml.
            section.SaveIndex();
            Assert.Contains("value=\"34\"", File.ReadAllText(AppFile("patch.xml")));
            Assert.Equal("34", N92Columns(section));
        }

        [Fact]
        public void SyncSavesOnlyAChangedRemoteCopy()
        {
            RunHosted("Sync", "NokiaN92-2");
        }

        static void Sync()
        {
            string remote = AppFile("remote");
            Directory.CreateDirectory(remote);
            foreach (string name in new string[] { "manifest.xml", "wurfl.xml", "patch.xml" })
                File.Copy(AppFile(name), Path.Combine(remote, name));
            // wurflUrl is a file URI to the copied manifest, so the test can change the "remote"
            // side by editing local files.
            WurflSection section = Section("manifest='manifest.xml' wurflUrl='" + new Uri(Path.Combine(remote, "manifest.xml")) + "'");
            WurflIndex before = section.Index;

            section.Sync();
            // When the remote files match the local ones, Sync is expected to leave the same index
            // object in place.
            Assert.Same(before, section.Index);

            File.WriteAllText(Path.Combine(remote, "patch.xml"), File.ReadAllText(Path.Combine(remote, "patch.xml")).Replace("value=\"30\"", "value=\"35\""));
            section.Sync();
            // A changed remote patch is copied over the local patch.xml, and the index reloads
            // with its value.
            Assert.Contains("value=\"35\"", File.ReadAllText(AppFile("patch.xml")));
            Assert.Equal("35", N92Columns(section));
        }

        [Fact]
        public void MobileCapabilitiesAnswerFromWurfl()
        {
            RunHosted("MobileCapabilities", "NokiaN92-2");
            // Each RunHosted call builds a new directory and domain, so the two agents share no
            // caches.
            RunHosted("DesktopCapabilities", "Mozilla/5.0 (X11; Linux x86_64)");
        }

        static void MobileCapabilities()
        {
            WurflMobileCapabilities caps = new WurflMobileCapabilities(HttpContext.Current);
            // Constructing the object is expected to install it as the request's Browser.
            Assert.Same(caps, HttpContext.Current.Request.Browser);
            Assert.Equal("nokia_n92_ver1", caps.DeviceIndex.Device.Id);
            // The empty key is expected to return the raw user agent.
            Assert.Equal("NokiaN92-2", caps[""]);
            Assert.Equal("xhtml-mp", caps["preferredRenderingType"]);
            Assert.Equal("24", caps["screenBitDepth"]);
            Assert.Equal("N92", caps["model_name"]);
            Assert.Null(caps["no_such_capability"]);
            Assert.True(caps.IsMobileDevice);

            // A thousand and one user agents: the caches stay bounded, and the device lets the
            // dropped mappers go.
            for (int i = 0; i <= 1000; i++)
                new WurflMobileCapabilities(new HttpContext(new Request("NokiaN92-2/" + i)));
            // 1001 looped agents plus caps make 1002 constructions. Each private store must still
            // be non-empty and hold at most 1000 entries: the static mapper cache, the index's
            // loose-match cache, and the subscribers of the device's change event.
            Assert.InRange(Count(typeof(WurflMobileCapabilities), "mappers", null), 1, 1000);
            Assert.InRange(Count(typeof(WurflIndex), "looseCache", caps.DeviceIndex.Index), 1, 1000);
            Assert.InRange(Count(typeof(WurflDeviceIndex), "capabilityChanged", caps.DeviceIndex), 1, 1000);
        }

        static int Count(Type type, string field, object owner)
        {
            object value = type.GetField(field, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance).GetValue(owner);
            // Field names must match the private members exactly; a delegate counts its
            // subscribers, and any other value is cast to Hashtable.
            return value is Delegate ? ((Delegate)value).GetInvocationList().Length : ((Hashtable)value).Count;
        }

        static void DesktopCapabilities()
        {
            WurflMobileCapabilities caps = new WurflMobileCapabilities(HttpContext.Current);
            // A desktop agent is expected to land on the generic web browser device and to count
            // as not mobile.
            Assert.Equal("generic_web_browser", caps.DeviceIndex.Device.Id);
            Assert.False(caps.IsMobileDevice);
        }
    }
}
