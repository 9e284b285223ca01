// Stand-in for RedCircle.Framework.Wap.Wurfl (WurflFile, DeviceInfo), which no registry serves; see
// README.md. It answers from the web app's WURFL_Data/wurfl.xml through Stubs.WurflXmlFile.
using System;
using System.IO;

namespace RedCircle.Framework.Wap.Wurfl
{
    public class WurflFile
    {
        private static readonly Lazy<WurflFile> instance = new Lazy<WurflFile>(() => new WurflFile(
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WURFL_Data", "wurfl.xml")));

        private readonly Stubs.WurflXmlFile file;

        private WurflFile(string path)
        {
            file = new Stubs.WurflXmlFile(path);
        }

        public static WurflFile Instance
        {
            get { return instance.Value; }
        }

        public DeviceInfo GetDeviceInfo(string userAgent)
        {
            return new DeviceInfo(file, file.DeviceIdFor(userAgent));
        }
    }

    public class DeviceInfo
    {
        private readonly Stubs.WurflXmlFile file;
        private readonly string deviceId;

        internal DeviceInfo(Stubs.WurflXmlFile file, string deviceId)
        {
            this.file = file;
            this.deviceId = deviceId;
        }

        public string GetCapability(string name)
        {
            return file.Capability(deviceId, name);
        }
    }
}
