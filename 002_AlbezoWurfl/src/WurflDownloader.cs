/*
 * Loads a WURFL manifest, its main data file and its patch files into a new WurflIndex. Every file
 * is read through the replaceable OpenRead delegate, wrapped in an MD5 CryptoStream, so each
 * reference gets a checksum of the bytes read. LoadWurfl reads the manifest first, then the data
 * file, then each patch in the order listed. Each src path is resolved relative to the manifest
 * URI, and each patch is applied to the index as it loads. Afterwards, the patches attribute on
 * every reference is resolved by src name to the WurflRef it names.
 */
using System;
using System.Collections;
using System.Net;
using System.Security.Cryptography;
using System.IO;
using System.Xml.Serialization;

namespace Albezo.Wurfl
{
    public class WurflDownloader
    {
        private static readonly log4net.ILog logger
            = log4net.LogManager.GetLogger(typeof(WurflDownloader));

        #region OpenRead + Delegate

        private OpenReadDelegate fOpenRead;

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1006:DoNotNestGenericTypesInMemberSignatures", Justification = "Yes it would be nicer. Still: need the most cross-platform parameter format possible.")]
        public delegate Stream OpenReadDelegate(Uri uri);

        public WurflIndex LoadWurfl(string manifestPath)
        {
            UriBuilder ub;
            // An existing file, or a path whose directory exists, becomes a file URI built from
            // the full path. Any other string is handed to UriBuilder to parse as a URI.
            if (File.Exists(manifestPath) || Directory.Exists(Path.GetDirectoryName(manifestPath)))
            {
                // this is compat with at least one wurfl.dll which 
                // uses "classpath://somewhere/on/classpath" as a manifestPath
                // and almost every WurflDownloader user providing a file path
                ub = new UriBuilder();
                ub.Path = Path.GetFullPath(manifestPath);
                ub.Scheme = Uri.UriSchemeFile;
                ub.Host = null;
            }
            else
            {
                ub = new UriBuilder(manifestPath);
            }

            return LoadWurfl(ub.Uri);
        }

        public WurflIndex LoadWurfl(Uri manifestUri)
        {
            MD5 manifestChecksum;

            WurflIndex index = new WurflIndex();

            Stream wurflManifestFile;
            try
            {
                wurflManifestFile = Open(manifestUri, out manifestChecksum);
                try
                {
                    logger.Debug(string.Format("Loading manifest {0}", manifestUri));
                    index.Manifest = LoadManifest(wurflManifestFile);
                    logger.Debug(string.Format("Loading manifest {0} complete", manifestUri));
                }
                catch (Exception ex)
                {
                    logger.Error("Error loading manifest (inner)", ex);
                    throw ex;
                }
                finally
                {
                    logger.Debug("closing manifest stream...");
                    // The stream is closed on both success and failure.
                    wurflManifestFile.Close();
                }
            }
            catch (FileNotFoundException ex)
            {
                string m = String.Format("Cannot load the WURFL manifest: {0}", manifestUri);
                logger.Error(m, ex);
                throw new WurflLoadingException(m, manifestUri, ex);
            }
            catch (Exception ex)
            {
                logger.Error("Error loading manifest", ex);
                throw ex;
            }

            index.Manifest.Checksum = manifestChecksum;
            manifestChecksum = null;

            index.Manifest.Uri = manifestUri;

            WurflManifest manifest = index.Manifest;

            // Maps each reference's src string to its WurflRef. The capacity is the number of
            // patches plus one for the data reference.
            Hashtable nameSpace = new Hashtable(manifest.PatchRef.Count + 1);

            WurflData d;
            try
            {
                // The checksum is written straight into the data reference through the out field.
                d = LoadData(new Uri(manifestUri, manifest.DataRef.Src), out manifest.DataRef.Checksum);
                nameSpace[manifest.DataRef.Src] = manifest.DataRef;
                // The reference, manifest and data are linked in both directions before
                // index.Load, so device indexes can later reach the patch through
                // Device.WurflData.Src.
                manifest.DataRef.Manifest = manifest;
                manifest.DataRef.Data = d;
                manifest.DataRef.Data.Src = manifest.DataRef;
                index.Load(d);

            }
            catch (FileNotFoundException ex)
            {
                throw new WurflLoadingException(
                    String.Format("Cannot load the data file of WURFL manifest: {0}", manifestUri), manifestUri, ex);
            }

            foreach (WurflRef wp in manifest.PatchRef)
            {
                // At this point the table holds the data reference and the earlier patches only. A
                // patch's patches attribute therefore has to name itself or a later patch, and
                // naming an earlier one throws.
                if (nameSpace.Contains(wp.Patches))
                    throw new WurflLoadingException(
                        string.Format("manifest '{0}': wurfl_patch '{1}' references earlier patch '{2}'",
                        manifest.Uri, wp.Src, wp.Patches), manifestUri);
                try
                {
                    WurflPatch pd = LoadPatch(new Uri(manifestUri, wp.Src), out wp.Checksum);
                    nameSpace[wp.Src] = wp;
                    wp.Manifest = manifest;
                    wp.Data = pd;
                    wp.Data.Src = wp;
                    // Patches are applied in manifest order, so a later patch overrides an earlier
                    // one.
                    index.Patch(pd);
                }
                catch (FileNotFoundException ex)
                {
                    throw new WurflLoadingException(
                        String.Format("Cannot load a patch of WURFL manifest: {0}", manifestUri), manifestUri, ex);
                }
                catch (Exception ex)
                {
                    logger.Error(string.Format("Cannot load patch '{0}' defined in WURFL manifest '{1}'", wp.Src, manifestUri), ex);
                    // Any failure other than a missing file is logged and rethrown as
                    // WurflLoadingException, without the inner exception.
                    throw new WurflLoadingException(string.Format("Cannot load patch '{0}' defined in WURFL manifest '{1}'", wp.Src, manifestUri), manifestUri);
                }
            }

            // Targets are resolved only after every patch has loaded, because a target may appear
            // later in the list. The data file's target is where Set and Inherit write runtime
            // changes.
            manifest.DataRef.PatchesRef = nameSpace[manifest.DataRef.Patches] as WurflRef;
            if (manifest.DataRef.PatchesRef == null)
                throw new WurflLoadingException(
                    string.Format("manifest '{0}': wurfl '{1}' references undefined patch '{2}'",
                    manifest.Uri, manifest.DataRef.Src, manifest.DataRef.Patches), manifestUri);

            foreach (WurflRef wp in manifest.PatchRef)
            {
                wp.PatchesRef = nameSpace[wp.Patches] as WurflRef;
                if (wp.PatchesRef == null)
                    throw new WurflLoadingException(
                        string.Format("manifest '{0}': wurfl_patch '{1}' references undefined patch '{2}'",
                        manifest.Uri, wp.Src, wp.Patches), manifestUri);
            }
            return index;
        }

        public OpenReadDelegate OpenRead
        {
            get
            {
                // Setting this to null makes the next read fall back to the default again.
                if (fOpenRead == null)
                {
                    fOpenRead = new OpenReadDelegate(DefaultOpenRead);
                }
                return fOpenRead;
            }
            set
            {
                fOpenRead = value;
            }
        }

        /// <summary>
        /// File URIs open the local path. Any other scheme goes through WebRequest.Create, so only
        /// schemes registered with WebRequest work.
        /// </summary>
        private Stream DefaultOpenRead(Uri uri)
        {
            Stream stream;

            if (uri.IsFile)
                stream = File.OpenRead(uri.LocalPath);
            else
            {
                WebRequest webRequest = WebRequest.Create(uri);
                WebResponse webResponse = webRequest.GetResponse();
                stream = webResponse.GetResponseStream();
            }
            return stream;
        }

        #endregion


        #region LoadPatch
        /// <summary>
        /// Unlike LoadWurfl, the string is always treated as a file path, and the checksum is
        /// thrown away.
        /// </summary>
        public WurflPatch LoadPatch(string patchPath)
        {
            UriBuilder ub = new UriBuilder();
            ub.Path = Path.GetFullPath(patchPath);
            ub.Scheme = System.Uri.UriSchemeFile;
            ub.Host = null;
            MD5 checksum;

            return LoadPatch(ub.Uri, out checksum);
        }

        public WurflPatch LoadPatch(Uri patchUri, out MD5 checksum)
        {
            using (Stream strm = Open(patchUri, out checksum))
            {
                XmlSerializer sx = new XmlSerializer(typeof (WurflPatch));
                return (WurflPatch) sx.Deserialize(strm);
            }
        }
        #endregion

        #region LoadData
        public WurflData LoadData(string dataPath)
        {
            UriBuilder ub = new UriBuilder();
            ub.Path = Path.GetFullPath(dataPath);
            ub.Scheme = System.Uri.UriSchemeFile;
            ub.Host = null;
            MD5 checksum;

            return LoadData(ub.Uri, out checksum);
        }

        public WurflData LoadData(Uri dataUri, out MD5 checksum)
        {

            using (Stream strm = Open(dataUri, out checksum))
            {
                XmlSerializer sx = new XmlSerializer(typeof (WurflData));
                return (WurflData) sx.Deserialize(strm);
            }
        }
        #endregion

        /// <summary>
        /// Bytes are hashed as they are read. The MD5 result is final only once the stream has been
        /// read to its end.
        /// </summary>
        private Stream Open(Uri uri, out MD5 checksum)
        {
            Stream stream = OpenRead(uri);
            checksum = new MD5CryptoServiceProvider();
            stream = new CryptoStream(stream, checksum,
                                      CryptoStreamMode.Read);
            return stream;
        }

        private WurflManifest LoadManifest(Stream wurflManifestFile)
        {
            XmlSerializer xmlSerializer;

            xmlSerializer = new XmlSerializer(typeof (WurflManifest));
            try
            {
                return (WurflManifest) xmlSerializer.Deserialize
                                           (wurflManifestFile);
            }
            catch (Exception ex)
            {
                logger.Error("Problem loading maniest", ex);
                throw ex;
            }
        }
    }
}
