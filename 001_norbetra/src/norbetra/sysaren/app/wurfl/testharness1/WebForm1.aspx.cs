/*
 * Looks up one WURFL capability through the Albezo library and logs how long the lookup took. The
 * first load fills both dropdowns from Utility.wurfl and preselects entries named by the
 * cboCapabilities and cboDevice request values when they match a listed item. A click either reads
 * the capability from a capabilities object built for the caller's own browser or loosely matches
 * the selected user-agent string against a loaded WURFL index. Both the capabilities object and
 * the index are kept in Application state across requests. Each result is shown as "capability:
 * value" and appended to the shared MARGE log, and the whole log is then displayed.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Utility;
using System.Diagnostics;

namespace norbetra.sysaren.app.wurfl.testharness1
{
    public partial class MargeWurflWebForm : System.Web.UI.Page
    {        
        /// <summary>
        /// The initializer runs for each page instance, but logItem returns the same Log for
        /// "MARGE", so all requests and users write to one log.
        /// </summary>
        private Log mo_log = Log.logItem(Utility.wurfl.Implementation.MARGE.ToString()); // private linked to App, separate log for each framework implementation.

        protected void Page_Load(object sender, EventArgs e)
        {
            // Binding happens only on the first request; on postback the items and selections come
            // back from view state.
            if (!IsPostBack)
            {
                cboCapabilities.DataSource = Utility.wurfl.capabilities;
                cboCapabilities.DataBind();

                // Request[...] searches the query string, form, cookies and server variables; the
                // FindByValue check sets Text only to a value that is in the list.
                if (Request["cboCapabilities"] != null && cboCapabilities.Items.FindByValue(Request["cboCapabilities"]) != null)
                {
                    cboCapabilities.Text = Request["cboCapabilities"];
                }

                cboUserAgent.DataSource = Utility.wurfl.devices;
                cboUserAgent.DataBind();

                if (Request["cboDevice"] != null && cboUserAgent.Items.FindByValue(Request["cboDevice"]) != null)
                {
                    cboUserAgent.Text = Request["cboDevice"];
                }
            }

        }

        protected void butGetCapability_Click(object sender, EventArgs e)
        {
            // The timing covers cache checks and the first-use loading of the index, so the first
            // click of each kind includes that loading time.
            Stopwatch sw = new Stopwatch();
            sw.Start();

            Albezo.Wurfl.WurflMobileCapabilities capabilities = null;
            string capabilityValue = null;

            // The Albezo capabilities object is stored in Application state and reused while the
            // requests come with the same user agent; another user agent gets its own.
            capabilities = Application["albezoCapabilities"] as Albezo.Wurfl.WurflMobileCapabilities;
            if (capabilities == null || capabilities.uaString != Request.UserAgent)
            {
                // created again for each new user agent
                capabilities = new Albezo.Wurfl.WurflMobileCapabilities(Context);
                // This runs only when the user agent changes, so only that request has its
                // Browser replaced.
                Context.Request.Browser = capabilities;
                Application["albezoCapabilities"] = capabilities; // cache for performance improvement
            }

            // The "current device" choice reads from the capabilities object that was built from
            // this request's context.
            if (cboUserAgent.SelectedItem.Text == Utility.wurfl.devices[0])
            {
                // get capabilities for user request's session
                capabilityValue = capabilities.DeviceIndex[cboCapabilities.Text].Value;
            }
            else
            {                    
                // The index is loaded from the manifest on first need and then reused by all later
                // requests; MapPath resolves the relative path from the current request's
                // location.
                if (Application["albezoIndex"] == null)
                {
                    String wurflXmlPath = System.Web.HttpContext.Current.Request.MapPath("WURFL_Data\\wurfl_manifest.xml");
                    Albezo.Wurfl.WurflDownloader downloader = new Albezo.Wurfl.WurflDownloader();
                    Albezo.Wurfl.WurflIndex wurflIndex = downloader.LoadWurfl(wurflXmlPath);
                    Application["albezoIndex"] = wurflIndex;
                }
                // Loosely matches the selected dropdown text, not the caller's real user agent.
                Albezo.Wurfl.WurflLooseMatch deviceCapabilities = (Application["albezoIndex"] as Albezo.Wurfl.WurflIndex).GetDeviceByUaLoose(cboUserAgent.Text);
                capabilityValue = deviceCapabilities.Index[cboCapabilities.Text].Value;
            }
            
            lblResponse.Text = cboCapabilities.Text + ": " + capabilityValue;

            sw.Stop();
            mo_log.appendLog(Utility.wurfl.formatLog(sw.Elapsed.TotalMilliseconds, cboUserAgent.SelectedItem.Text, lblResponse.Text));
            txtLog.Text = mo_log.logString;                          
        }

        protected void butClearLog_Click(object sender, EventArgs e)
        {
            // Clears the MARGE log for every user, not only for this session.
            mo_log.clearLog();
            txtLog.Text = string.Empty;
        }

    }
}
