/*
 * Exception thrown when loading fails; it carries the URI of the manifest being loaded, which
 * WurflDownloader passes at every throw site.
 */
using System;

namespace Albezo.Wurfl
{
    public class WurflLoadingException : Exception
    {
        private Uri manifest;

        internal WurflLoadingException(string message, Uri manifest, Exception innerException)
            : base(message, innerException)
        {
            this.manifest = manifest;
        }

        internal WurflLoadingException(string message, Uri manifest)
            : base(message)
        {
            this.manifest = manifest;
        }

        public Uri ManifestUri
        {
            get
            {
                return manifest;
            }
        }
    }
}
