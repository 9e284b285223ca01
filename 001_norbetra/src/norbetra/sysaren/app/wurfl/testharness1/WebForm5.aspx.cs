/*
 * Runs the same timed capability lookup through the wurflApi library. The first load fills and
 * preselects the dropdowns exactly as the other pages do. A click builds a deviceFileProcessor
 * from wurfl.xml once and keeps it in Application state. Each click then wraps that processor in a
 * new capabilitiesGetter, prepares it from either the whole request or the selected user-agent
 * string, reads the capability and calls destroy. The result and the timing go to the shared
 * WURFL_API log.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Utility;
using System.Diagnostics;

namespace norbetra.sysaren.app.wurfl.testharness1
{
    public partial class wurflApiWebForm : System.Web.UI.Page
    {
        /// <summary>
        /// All requests share the one Log kept under "WURFL_API".
        /// </summary>
        private Log mo_log = Log.logItem(Utility.wurfl.Implementation.WURFL_API.ToString()); // private linked to App, separate log for each framework implementation.
        
        protected void Page_Load(object sender, EventArgs e)
        {
                if (!IsPostBack)
                {
                    cboCapabilities.DataSource = Utility.wurfl.capabilities;
                    cboCapabilities.DataBind();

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
        { // invokes methods of the WURFL API for .Net
            Stopwatch sw = new Stopwatch();
            sw.Start();

            // Only the first click in the application loads wurfl.xml, so that click's logged time
            // includes the file processing.
            if (Application["wurflFileProcessor"] == null)
            {                 
                String wurflXmlPath = System.Web.HttpContext.Current.Request.MapPath("WURFL_Data\\wurfl.xml");
                Application["wurflFileProcessor"] = new wurflApi.deviceFileProcessor(wurflXmlPath); // called once per app instance
            }

            wurflApi.deviceFileProcessor o_deviceFileProcessor = Application["wurflFileProcessor"] as wurflApi.deviceFileProcessor;
            // The getter is created for each click around the shared processor, which is passed by
            // ref.
            wurflApi.capabilitiesGetter o_capabilitiesGetter = new wurflApi.capabilitiesGetter(ref o_deviceFileProcessor);      

            // The "current device" entry passes the whole Request, so the library reads the
            // caller's headers; any other entry passes only the user-agent text.
            if (cboUserAgent.SelectedItem.Text == Utility.wurfl.devices[0])
            {
                o_capabilitiesGetter.prepareNavigatorModelCapabilities(Request);
            }
            else {
                o_capabilitiesGetter.prepareNavigatorModelCapabilities(cboUserAgent.Text);
            }

            string sResponse = o_capabilitiesGetter.getCapability(cboCapabilities.Text);
            lblResponse.Text = cboCapabilities.Text + ": " + sResponse;

            // destroy runs after the result is copied to the label and before the stopwatch stops,
            // so its cost is part of the logged time.
            o_capabilitiesGetter.destroy();

            sw.Stop();
            mo_log.appendLog(Utility.wurfl.formatLog(sw.Elapsed.TotalMilliseconds, cboUserAgent.SelectedItem.Text, lblResponse.Text));
            txtLog.Text = mo_log.logString;
        }

        protected void butClearLog_Click(object sender, EventArgs e)
        {
            // Clears the WURFL_API log for every user.
            mo_log.clearLog();
            txtLog.Text = string.Empty;
        }
    }
}
