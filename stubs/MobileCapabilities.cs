// Stand-in for System.Web.Mobile.MobileCapabilities: Mono's System.Web.Mobile.dll is empty, so the
// base class of Albezo.Wurfl.WurflMobileCapabilities is supplied here. It adds nothing to
// HttpBrowserCapabilities; the library overrides only what that class already has.
namespace System.Web.Mobile
{
    public class MobileCapabilities : System.Web.HttpBrowserCapabilities
    {
    }
}
