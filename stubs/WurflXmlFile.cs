// Stand-in support: the WURFL data file reader shared by the RedCircle and wurflApi stand-ins
// (see README.md). It reads <device id user_agent fall_back> entries holding <group> of
// <capability name value>, picks a device for a user agent and walks fall_back for a capability.
using System.Collections.Generic;
using System.Xml;

namespace Stubs
{
    public class WurflXmlFile
    {
        private readonly Dictionary<string, string> fallbacks = new Dictionary<string, string>();
        private readonly Dictionary<string, Dictionary<string, string>> capabilities = new Dictionary<string, Dictionary<string, string>>();
        private readonly Dictionary<string, string> idsByUserAgent = new Dictionary<string, string>();

        public WurflXmlFile(string path)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.Load(path);
            foreach (XmlElement device in doc.SelectNodes("//device"))
            {
                string id = device.GetAttribute("id");
                fallbacks[id] = device.GetAttribute("fall_back");
                Dictionary<string, string> own = new Dictionary<string, string>();
                foreach (XmlElement capability in device.SelectNodes("group/capability"))
                    own[capability.GetAttribute("name")] = capability.GetAttribute("value");
                capabilities[id] = own;
                string ua = device.GetAttribute("user_agent");
                if (!idsByUserAgent.ContainsKey(ua)) idsByUserAgent[ua] = id;
            }
        }

        /// <summary>
        /// The device with this very user agent, else the one whose user agent is the longest
        /// prefix of it, else "generic". A missing user agent counts as an empty one.
        /// </summary>
        public string DeviceIdFor(string userAgent)
        {
            userAgent = userAgent ?? "";
            string id;
            if (idsByUserAgent.TryGetValue(userAgent, out id)) return id;
            string best = null;
            foreach (string ua in idsByUserAgent.Keys)
                if (ua.Length > 0 && userAgent.StartsWith(ua, System.StringComparison.Ordinal) && (best == null || ua.Length > best.Length))
                    best = ua;
            return best == null ? "generic" : idsByUserAgent[best];
        }

        /// <summary>
        /// The capability's value on the device or the nearest device of its fall_back chain;
        /// null when nothing up to generic defines it.
        /// </summary>
        public string Capability(string deviceId, string name)
        {
            Dictionary<string, string> own;
            while (deviceId != null && capabilities.TryGetValue(deviceId, out own))
            {
                string value;
                if (own.TryGetValue(name, out value)) return value;
                deviceId = deviceId == "generic" ? null : fallbacks[deviceId];
            }
            return null;
        }
    }
}
