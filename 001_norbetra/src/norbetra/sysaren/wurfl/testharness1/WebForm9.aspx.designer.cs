namespace norbetra.sysaren.wurfl.testharness1
{
    public partial class RedCircleWebForm
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;

        protected global::System.Web.UI.WebControls.DropDownList cboUserAgent;

        protected global::System.Web.UI.WebControls.DropDownList cboCapabilities;

        protected global::System.Web.UI.WebControls.Button butGetCapability;

        protected global::System.Web.UI.WebControls.Label lblResponse;

        protected global::System.Web.UI.WebControls.Button butClearLog;

        protected global::System.Web.UI.WebControls.TextBox txtLog;
    }
}
