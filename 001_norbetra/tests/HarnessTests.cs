/*
 * Runs the web harness as a separate process and checks its pages over HTTP. The Harness fixture
 * picks two loopback ports, hands them to the start script through environment variables, collects
 * everything the script prints, and polls the start page until it answers. xUnit builds the
 * fixture once for HarnessTests and disposes it after the last test, so every test talks to one
 * running server and sees whatever state it keeps between requests. Click replays a postback by
 * scraping the hidden fields of a fresh GET, and Page pulls the response label and the log text
 * out of the returned HTML.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace Harness.Tests
{
    /// <summary>
    /// The harness as its README starts it (serve.sh: fastcgi-mono-server4 behind nginx on
    /// 127.0.0.1, on free ports), stopped by its process id when the tests end.
    /// </summary>
    public class Harness : IDisposable
    {
        /// <summary>
        /// Sent by Get and by Click unless a test passes another agent; the server resolves
        /// "current device" from this header, so the current-device values the tests expect depend
        /// on it.
        /// </summary>
        public const string UserAgent = "Mozilla/5.0 (X11; Linux x86_64) harness test";
        private readonly Process process;
        /// <summary>
        /// Written by the stdout and stderr callbacks, which run on other threads, hence the locks;
        /// its text becomes the message when start-up fails.
        /// </summary>
        private readonly StringBuilder output = new StringBuilder();
        private readonly string url;

        public Harness()
        {
            // Found relative to the test assembly's output directory, four levels up and then into
            // src/norbetra, so moving the build output breaks this path.
            string script = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../src/norbetra/serve.sh"));
            ProcessStartInfo start = new ProcessStartInfo("bash", "\"" + script + "\"");
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            // Each port comes from briefly binding port 0 on loopback; the web port is also kept
            // for url, while the FastCGI port only goes to the script.
            int port = FreePort();
            start.EnvironmentVariables["HARNESS_PORT"] = port.ToString();
            start.EnvironmentVariables["HARNESS_FASTCGI_PORT"] = FreePort().ToString();
            url = "http://127.0.0.1:" + port + "/";
            process = Process.Start(start);
            process.OutputDataReceived += delegate(object sender, DataReceivedEventArgs e) { lock (output) output.AppendLine(e.Data); };
            process.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs e) { lock (output) output.AppendLine(e.Data); };
            // Reading starts after both handlers are attached, and it keeps both pipes drained so
            // the script cannot block on a full buffer.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // Polls once a second for up to four minutes; only a WebException counts as "not
            // answering yet", and other exception types leave the constructor at once.
            for (DateTime end = DateTime.Now.AddMinutes(4); ; Thread.Sleep(1000))
            {
                try
                {
                    Get("Default.aspx");
                    return;
                }
                catch (WebException)
                {
                    // Gives up early if the script has already exited. Dispose is called here
                    // because a constructor that throws leaves no object for the test framework to
                    // dispose.
                    if (process.HasExited || DateTime.Now > end)
                    {
                        Dispose();
                        throw new Exception("The harness did not start:\n" + output);
                    }
                }
            }
        }

        static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // After Start, LocalEndpoint holds the number the OS picked for port 0.
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// A refused connection or an error status surfaces as WebException, which is what the
        /// constructor's poll waits through.
        /// </summary>
        public string Get(string page)
        {
            using (WebClient client = new WebClient())
            {
                client.Headers[HttpRequestHeader.UserAgent] = UserAgent;
                return client.DownloadString(url + page);
            }
        }

        /// <summary>
        /// Opens the page and posts it back as a browser does, with the lists set and one button
        /// pressed.
        /// </summary>
        public Page Click(string page, string device, string capability, string button, string userAgent = UserAgent)
        {
            NameValueCollection form = new NameValueCollection();
            // Only hidden inputs written exactly as type, name, id, value in double quotes are
            // picked up, and any other hidden field is left out of the postback. Values are
            // HTML-decoded because UploadValues encodes them again.
            foreach (Match hidden in Regex.Matches(Get(page), "<input type=\"hidden\" name=\"([^\"]*)\" id=\"[^\"]*\" value=\"([^\"]*)\""))
                form[hidden.Groups[1].Value] = WebUtility.HtmlDecode(hidden.Groups[2].Value);
            // These two assignments overwrite any hidden field of the same name.
            form["cboUserAgent"] = device;
            form["cboCapabilities"] = capability;
            // The pressed button is sent as a name/value pair, using its name as both parts.
            form[button] = button;
            using (WebClient client = new WebClient())
            {
                // This agent can differ from the one the GET above used, so only the postback
                // carries it; the test that passes the sample agent relies on this for its
                // current-device lookup.
                client.Headers[HttpRequestHeader.UserAgent] = userAgent;
                // UploadValues posts the form url-encoded and returns raw bytes, which are decoded
                // here as UTF-8.
                return new Page(Encoding.UTF8.GetString(client.UploadValues(url + page, form)));
            }
        }

        public void Dispose()
        {
            if (!process.HasExited)
            {
                // SIGTERM through the kill command gives the script a chance to shut down; if it
                // is still running after 30 seconds, the bash process itself is killed.
                Process.Start("kill", "-TERM " + process.Id).WaitForExit();
                if (!process.WaitForExit(30000)) process.Kill();
            }
            process.Dispose();
        }
    }

    public class Page
    {
        /// <summary>
        /// Holds the two outputs the tests read from a postback response.
        /// </summary>
        public readonly string Label;
        public readonly string Log;

        public Page(string html)
        {
            // Groups[1].Value is empty when the span is absent, so a missing label reads as an
            // empty string rather than failing.
            Label = WebUtility.HtmlDecode(Regex.Match(html, "<span id=\"lblResponse\">([^<]*)</span>").Groups[1].Value);
            // Skips the one line break that may follow the opening tag, so Log starts at the
            // newest entry; an empty textarea gives an empty string, which the clear-log test
            // expects.
            Log = WebUtility.HtmlDecode(Regex.Match(html, "<textarea [^>]*>\r?\n?([^<]*)</textarea>").Groups[1].Value);
        }
    }

    /// <summary>
    /// Because the fixture is shared, log entries written by one test are still there in the next;
    /// the assertions anchor only on the newest entries, except right after a clear.
    /// </summary>
    public class HarnessTests : IClassFixture<Harness>
    {
        private readonly Harness harness;

        public HarnessTests(Harness harness)
        {
            this.harness = harness;
        }

        [Fact]
        public void StartPageLinksToTheThreeHarnessPages()
        {
            string html = harness.Get("Default.aspx");
            foreach (string page in new string[] { "WebForm1.aspx", "WebForm5.aspx", "WebForm9.aspx" })
                Assert.Contains("href=\"" + page + "\"", html);
        }

        [Theory]
        [InlineData("WebForm1.aspx")]
        [InlineData("WebForm5.aspx")]
        [InlineData("WebForm9.aspx")]
        public void LooksUpASampleAndTheCurrentDevice(string page)
        {
            Page sample = harness.Click(page, "NokiaN92-2", "resolution_width", "butGetCapability");
            Assert.Equal("resolution_width: 320", sample.Label);
            // Newest entry comes first: elapsed milliseconds, then the device's first word and the
            // capability. The class [0-9.,E-]+ allows either decimal mark and exponent forms.
            Assert.Matches(@"^[0-9.,E-]+ ms - NokiaN92-2\.resolution_width: 320\r?\n", sample.Log);

            Page current = harness.Click(page, "current device", "max_image_width", "butGetCapability");
            Assert.Equal("max_image_width: 800", current.Label);
            // A blank line separates entries, and the earlier sample lookup sits directly below
            // the new one, so both postbacks must write to one log on the server.
            Assert.Matches(@"^[0-9.,E-]+ ms - current\.max_image_width: 800\r?\n\r?\n[0-9.,E-]+ ms - NokiaN92-2", current.Log);
            // With the sample agent sent on the postback, "current device" resolves to the sample
            // and answers 320.
            Assert.Equal("resolution_width: 320", harness.Click(page, "current device", "resolution_width", "butGetCapability", "NokiaN92-2").Label);
        }

        [Theory]
        [InlineData("WebForm1.aspx")]
        [InlineData("WebForm5.aspx")]
        [InlineData("WebForm9.aspx")]
        public void ClearLogEmptiesTheSharedLog(string page)
        {
            // Makes sure the log has an entry before it is cleared.
            harness.Click(page, "Nokia6600", "columns", "butGetCapability");
            Assert.Equal("", harness.Click(page, "Nokia6600", "columns", "butClearLog").Log);
            // The $ anchor after one entry and its blank separator shows that nothing older
            // survived the clear.
            Assert.Matches(@"^[0-9.,E-]+ ms - Nokia6600\.columns: 19\r?\n\r?\n$", harness.Click(page, "Nokia6600", "columns", "butGetCapability").Log);
        }

        [Theory]
        [InlineData("WebForm1.aspx")]
        [InlineData("WebForm5.aspx")]
        [InlineData("WebForm9.aspx")]
        public void QueryStringPreselectsTheLists(string page)
        {
            // The query string uses cboDevice, not the posted name cboUserAgent, and a value
            // containing a slash and dots must come through as an exact option value.
            string html = harness.Get(page + "?cboCapabilities=columns&cboDevice=SAMSUNG-SGH-i900/1.0");
            Assert.Contains("<option selected=\"selected\" value=\"columns\">", html);
            Assert.Contains("<option selected=\"selected\" value=\"SAMSUNG-SGH-i900/1.0\">", html);
        }
    }
}
