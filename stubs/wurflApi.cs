// Stand-in for the wurflApi library (deviceFileProcessor, capabilitiesGetter), which no registry
// serves; see README.md. It answers from the wurfl.xml it is given through Stubs.WurflXmlFile.
using System.Web;

namespace wurflApi
{
    public class deviceFileProcessor
    {
        internal readonly Stubs.WurflXmlFile file;

        public deviceFileProcessor(string wurflXmlPath)
        {
            file = new Stubs.WurflXmlFile(wurflXmlPath);
        }
    }

    public class capabilitiesGetter
    {
        private deviceFileProcessor processor;
        private string deviceId;

        public capabilitiesGetter(ref deviceFileProcessor processor)
        {
            this.processor = processor;
        }

        public void prepareNavigatorModelCapabilities(HttpRequest request)
        {
            prepareNavigatorModelCapabilities(request.UserAgent);
        }

        public void prepareNavigatorModelCapabilities(string userAgent)
        {
            deviceId = processor.file.DeviceIdFor(userAgent);
        }

        public string getCapability(string name)
        {
            return processor.file.Capability(deviceId, name);
        }

        public void destroy()
        {
            processor = null;
            deviceId = null;
        }
    }
}
