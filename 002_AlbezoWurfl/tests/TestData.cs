using System;
using System.IO;
using Albezo.Wurfl;

namespace Albezo.Wurfl.Tests
{
    /// <summary>
    /// A fresh copy of data/ (manifest.xml naming wurfl.xml with patch.xml) in a folder of its own.
    /// </summary>
    internal class TestData : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "albezo-" + Guid.NewGuid().ToString("N"));

        public TestData()
        {
            Directory.CreateDirectory(Dir);
            string source = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
            foreach (string file in Directory.GetFiles(source))
                File.Copy(file, Path.Combine(Dir, Path.GetFileName(file)));
        }

        public string Manifest
        {
            get { return Path.Combine(Dir, "manifest.xml"); }
        }

        public string this[string name]
        {
            get { return Path.Combine(Dir, name); }
        }

        public WurflIndex Load()
        {
            return new WurflDownloader().LoadWurfl(Manifest);
        }

        /// <summary>
        /// Writes a file of this folder and returns its path.
        /// </summary>
        public string Write(string name, string text)
        {
            File.WriteAllText(this[name], text);
            return this[name];
        }

        /// <summary>
        /// Writes a manifest holding the given wurfl and wurfl_patch references.
        /// </summary>
        public string WriteManifest(string name, string refs)
        {
            return Write(name, "<wurfl_manifest>" + refs + "</wurfl_manifest>");
        }

        /// <summary>
        /// Writes a patch holding the given devices and loads it on its own.
        /// </summary>
        public WurflPatch LoadPatch(string name, string devices)
        {
            return new WurflDownloader().LoadPatch(Write(name, "<wurfl_patch><devices>" + devices + "</devices></wurfl_patch>"));
        }

        public void Dispose()
        {
            Directory.Delete(Dir, true);
        }
    }
}
