/*
 * Runs the same timed capability lookup through the RedCircle library, in its own namespace.
 * Dropdown filling and preselection match the other pages. Lookups go through the
 * WurflFile.Instance object, so this page keeps nothing in Application state. The user agent is
 * either the request's own or the selected string, and each result goes to the shared RED_CIRCLE
 * log.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Utility;
using System.Diagnostics;

namespace norbetra.sysaren.wurfl.testharness1
{
    public partial class RedCircleWebForm : System.Web.UI.Page
    {
        /// <summary>
        /// All requests share the one Log kept under "RED_CIRCLE".
        /// </summary>
        private Log mo_log = Log.logItem(Utility.wurfl.Implementation.RED_CIRCLE.ToString()); // private linked to App, separate log for each framework implementation.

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
        {
            Stopwatch sw = new Stopwatch();
            sw.Start();

            RedCircle.Framework.Wap.Wurfl.DeviceInfo deviceInfo = null;

            // Index 0 stands for the caller's browser, so its Request.UserAgent header is used
            // instead of the dropdown text.
            if (cboUserAgent.SelectedItem.Text == Utility.wurfl.devices[0])
            {
                deviceInfo = RedCircle.Framework.Wap.Wurfl.WurflFile.Instance.GetDeviceInfo(Request.UserAgent);
            }
            else
            {
                deviceInfo = RedCircle.Framework.Wap.Wurfl.WurflFile.Instance.GetDeviceInfo(cboUserAgent.Text);
            }

            // The dropdown text is passed unchanged as the capability name.
            string capabilityValue = deviceInfo.GetCapability(cboCapabilities.Text);
            lblResponse.Text = cboCapabilities.Text + ": " + capabilityValue;

            sw.Stop();            
            // Any loading that WurflFile.Instance does on first use falls inside this timing.
            mo_log.appendLog(Utility.wurfl.formatLog(sw.Elapsed.TotalMilliseconds, cboUserAgent.SelectedItem.Text, lblResponse.Text));
            txtLog.Text = mo_log.logString;
        }

        protected void butClearLog_Click(object sender, EventArgs e)
        {
            // Clears the RED_CIRCLE log for every user.
            mo_log.clearLog();
            txtLog.Text = string.Empty;
        }
    }
}
