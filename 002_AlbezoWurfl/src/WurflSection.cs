/*
 * Keeps the WURFL device index that is loaded from a local manifest, loads it again when the
 * watched files change, and can sync it with a remote manifest. The Index getter loads on demand
 * through a WurflDownloader. That downloader's OpenRead hook opens each file it reads, and when
 * autoReload is on it also starts a FileSystemWatcher for that file. A file event clears the index
 * and starts a one-shot timer. When the timer fires, all watchers are dropped and ManifestChanged
 * is raised, and the next Index read loads the files again. Sync compares checksums against the
 * remote copy and saves through SaveIndex only when something differs.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;

using log4net;

namespace Albezo.Wurfl
{
    /// <summary>
    /// A section handler that can load a WURFL device index.
    /// </summary>
    /// <remarks>
    /// Provides support for watching files for changes.<br />
    /// 
    /// <example>
    /// Add a config section handler:
    /// <code>&lt;configdef name="Wurfl.Caps" basedir="web"&gt;
    ///  &lt;rule type="Albezo.Wurfl.WurflSection,Albezo.Wurfl.Adaptor"/&gt;
    /// &lt;/configdef&gt;</code>
    /// Let IIS know you'll be serving the wurfl.xml manifest:
    /// <code>&lt;httphandlers&gt;
    ///  &lt;add verb="GET" path="wurfl.xml" type="System.Web.HttpNotFoundHandler,System.Web"/&gt;
    /// &lt;/httphandlers&gt;
    /// Use the value for browserCaps option in system.web/browserCaps configsection:
    /// &lt;browserCaps userAgentCacheKeyLength="64" cacheTime="3600" userAgentCaseSensitive="false" cookielessDataDirectory="~/_cache" 
    ///      enableCookielessClientRedirect="true" enableCookielessSession="true" enableSupportedAccessibilityFeaturesProperty="true" enableSupportedPlatformsProperty="true"
    ///      enableSupportedColorsProperty="true" rulebase="Wurfl.Caps"/&gt;
    /// Synchronize the WURFL database daily:
    /// <code>WurflSection wurfl = (WurflSection)WurflSection.GetWurflCaps(context);
    /// SyncThread sync = new SyncThread(wurfl.Sync, "12:03:00");</code>
    /// Using common WURFL database user agents that're in public domain: 
    /// <code>&lt;Wurfl.Caps manifest="~/_cache/wurfl.xml" autoReload="true" 
    ///	headers="X-UP-User-Agent,X-UP-Subno,X-OperaMini-Phone-UA,X-OperaMini-Phone" 
    ///	remoteManifest="http://wurfl.sourceforge.net/xml_demo/wurfl_manifest.xml" /&gt;</code>
    /// This also requires manually configuring the latest supplemental patch uri in <c>remoteManifest</c> file:
    /// <code>&lt;?xml version="1.0"?&gt;
    ///&lt;wurfl_manifest&gt;
    ///  &lt;wurfl src="http://wurfl.sf.net/xml/wurfl-1.3.4.xml" /&gt;
    ///  &lt;wurfl_patch src="http://wurfl.sf.net/xml/wurfl_patch_070504.xml" /&gt;
    ///  &lt;version&gt;
    ///    &lt;ver&gt;WURFL-Images&lt;/ver&gt;
    ///    &lt;last_updated&gt;2005-05-09&lt;/last_updated&gt;  
    ///  &lt;/version&gt; 
    ///&lt;/wurfl_manifest&gt;</code>
    /// </example>
    /// </remarks>
    public class WurflSection
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof (WurflSection));
        /// <summary>
        /// Static and shared by all instances; each constructor replaces it, so every instance logs
        /// to the name passed to the most recent constructor.
        /// </summary>
        private static ILog appLogger = logger;
        /// <summary>
        /// Null means "load on next read". ScheduleReload and the auto-reload path of SaveIndex
        /// clear it, and timer threads and request threads both touch it, hence volatile.
        /// </summary>
        private volatile WurflIndex index;
        private readonly string manifest;
        private readonly Uri remoteWurfl;
        private WurflDownloader downloader;
        /// <summary>
        /// Milliseconds that file events must stay quiet before a reload is announced; LoadIndex
        /// polls at a tenth of this plus one, i.e. every 101 ms.
        /// </summary>
        private int reloadDelay = 1000;
        /// <summary>
        /// Created lazily by the first Watch call with an infinite due time, so it sits idle until
        /// ScheduleReload arms it.
        /// </summary>
        private System.Threading.Timer m_timer;

        private System.Threading.Timer m_saveTimer;

        private bool autoReload;
        /// <summary>
        /// Set by ScheduleReload and cleared only when the reload timer fires, so loads wait out
        /// the quiet period instead of reading half-written files.
        /// </summary>
        private volatile bool reloadInProgress = false;

        internal WurflSection(string manifest, Uri remoteWurfl, bool autoReload, string appLogerName)
        {
            appLogger = LogManager.GetLogger(appLogerName);

            this.manifest = manifest;
            this.remoteWurfl = remoteWurfl;
            this.autoReload = autoReload;
            downloader = new WurflDownloader();
            // Routing reads through WurflOpenRead is what registers file watches: every local file
            // read while loading the manifest, data and patches gets watched.
            downloader.OpenRead = new WurflDownloader.OpenReadDelegate(WurflOpenRead);
        }

        /// <summary>
        /// LoadIndex rethrows on failure, so the loop ends with that exception instead of spinning;
        /// it only repeats when the new index was cleared again before it could be read.
        /// </summary>
        public WurflIndex Index
        {
            get
            {
                // Read once a round, so that a reload on another thread cannot clear it in between.
                WurflIndex current;
                while ((current = index) == null) LoadIndex();
                return current;
            }
        }

        public void LoadIndex()
        {
            // Blocks the calling thread, possibly a request thread, for as long as file events
            // keep restarting the reload timer.
            while (reloadInProgress)
            {
                logger.Debug("Load waits, reload in progress...");
                Thread.Sleep(reloadDelay / 10 + 1);
            }
            logger.Debug("Loading...");
            try
            {
                // Replaces the whole index in one assignment; readers holding the old index keep a
                // consistent copy.
                index = downloader.LoadWurfl(manifest);
                return;

            }
            catch (Exception ex)
            {
                appLogger.Fatal(String.Format("Error loading WURFL from '{0}", manifest), ex);
                throw ex;
            }
        }

        private EventHandler manifestChanged;
        public event EventHandler ManifestChanged
        {
            // Synchronized accessors lock on this instance, so concurrent subscriptions cannot
            // lose each other's handlers in the combine.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                manifestChanged = (EventHandler)System.Delegate.Combine(manifestChanged, value);
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                manifestChanged = (EventHandler)System.Delegate.Remove(manifestChanged, value);
            }
        }

        /// <summary>
        /// A file URI is opened and watched; any other URI is fetched with a WebRequest and is
        /// never watched, so remote sources cannot trigger a reload.
        /// </summary>
        private Stream WurflOpenRead(Uri uri)
        {
            Stream stream;
            if (uri.IsFile)
            {
                // FileShare.ReadWrite lets other processes rewrite the file while it is read; such
                // writes then show up as watcher events.
                stream = System.IO.File.Open(uri.LocalPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                Watch(uri.LocalPath);
            }
            else
            {
                WebRequest webreq = System.Net.WebRequest.Create(uri);
                WebResponse webrep = webreq.GetResponse();
                stream = webrep.GetResponseStream();
            }
            return stream;
        }

        Hashtable watchedPaths = new Hashtable();
        /// <summary>
        /// Synchronized, since loads on different threads may reach it together and watchedPaths is
        /// a plain Hashtable.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        void Watch(string path)
        {
            // Without autoReload no watchers or reload timer are ever created, so the index stays
            // as loaded until SaveIndex replaces it.
            if (!autoReload) return;
            if (watchedPaths.Contains(path))
            {
                logger.Debug(String.Format("Already watching {0}", path));
                return;
            }
            if (m_timer == null) m_timer = new Timer(new TimerCallback(ReloadDelayExpired), null, (System.Threading.Timeout.Infinite), System.Threading.Timeout.Infinite);
            FileInfo fi = new FileInfo(path);
            FileSystemWatcher fileWatcher = new FileSystemWatcher();
            // The watcher covers the file's directory filtered to the file's name, so creating or
            // renaming the file is seen even if it was absent when watched.
            fileWatcher.Path = fi.DirectoryName;
            fileWatcher.Filter = fi.Name;
            fileWatcher.NotifyFilter =
                (System.IO.NotifyFilters.FileName | System.IO.NotifyFilters.LastWrite |
                 System.IO.NotifyFilters.CreationTime);
            fileWatcher.Changed += new FileSystemEventHandler(OnChanged);
            fileWatcher.Created += new FileSystemEventHandler(OnChanged);
            fileWatcher.Deleted += new FileSystemEventHandler(OnChanged);
            fileWatcher.Renamed += new RenamedEventHandler(OnRenamed);
            fileWatcher.EnableRaisingEvents = true;
            watchedPaths.Add(path, fileWatcher);
            logger.Info(String.Format("Watching {0}", path));
        }


        private void OnChanged(object source, FileSystemEventArgs e)
        {
            logger.Warn(String.Format("File {0} {1}", e.FullPath, e.ChangeType));
            ScheduleReload();
        }

        private void OnRenamed(object source, RenamedEventArgs e)
        {
            logger.Warn(String.Format("File {0} {1} from {2}", e.FullPath, e.ChangeType, e.OldFullPath));
            ScheduleReload();
        }

        /// <summary>
        /// Timer.Change restarts the countdown on every event. For example, three events 200 ms
        /// apart announce the reload 1000 ms after the last one, not after the first.
        /// </summary>
        private void ScheduleReload()
        {
            index = null;
            reloadInProgress = true;
            m_timer.Change(reloadDelay, System.Threading.Timeout.Infinite);
            logger.Debug(String.Format("Reload scheduled in {0}ms", reloadDelay));
        }


        private void ReloadDelayExpired(object state)
        {
            logger.Debug("Changes to files settled down, notifying of reload");
            // Watchers are dropped here and created again by WurflOpenRead on the next load, so
            // files no longer named by the manifest stop being watched.
            Unwatch();
            reloadInProgress = false;
            // In this program the subscriber in WurflMobileCapabilities clears its cache of
            // per-user-agent mappers, so new requests build mappers from the reloaded index.
            FireManifestChanged();
        }

        private void FireManifestChanged()
        {
            logger.Warn("Firing event, WURFL database changed");
            if (manifestChanged != null) manifestChanged(this, new EventArgs());
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        private void Unwatch()
        {
            // The values are copied before Clear so the watchers can be disposed after the table
            // is emptied.
            System.Collections.ArrayList watchers = new System.Collections.ArrayList(watchedPaths.Values);
            watchedPaths.Clear();
            foreach (FileSystemWatcher watcher in watchers)
            {
                logger.Debug(String.Format("Dispose watch {0} in {1}", watcher.Filter, watcher.Path));
                watcher.Dispose();
            }
        }


        /// <summary>
        /// Reads the "Wurfl.Caps" section of the request's configuration and fails loudly with an
        /// ApplicationException, with one message when the section is absent and another when it
        /// holds some other type.
        /// </summary>
        public static WurflSection GetWurflCaps(System.Web.HttpContext context)
        {
            const string configSectionName = "Wurfl.Caps";
            object sectionObj = context.GetConfig(configSectionName);
            WurflSection section = sectionObj as WurflSection;
            if (section == null)
            {
                string message;
                if (sectionObj == null)
                {
                    message = String.Format("Missing web.config section '{0}'!", configSectionName);
                }
                else
                {
                    message = String.Format("Web.config section '{0}' contains a {1}, expected object of type {2}.", configSectionName, sectionObj.GetType().FullName, typeof(WurflSection).FullName);
                }
                logger.Fatal(message);
                appLogger.Fatal(message);
                throw new System.ApplicationException(message);
            }
            return section;
        }

        /// <summary>
        /// Downloads the remote manifest with its data and patches, compares checksums with the
        /// local index, and writes the remote copy over the local manifest only when they differ;
        /// download and save failures are logged and rethrown.
        /// </summary>
        public void Sync()
        {

            // With no remoteManifest configured, Sync does nothing.
            if (remoteWurfl == null)
            {
                return;
            }
            WurflIndex remoteWurflIndex;
            WurflDownloader downloader = null;
            try
            {
                // A separate downloader whose OpenRead hook is not set to WurflOpenRead, so
                // fetching the remote files adds no watches here.
                downloader = new WurflDownloader();
                logger.Debug(String.Format("Synchronizing WURFL from '{0}'", remoteWurfl));
                remoteWurflIndex = downloader.LoadWurfl(remoteWurfl);
                logger.Debug(String.Format("Loaded WURFL from '{0}' to memory", remoteWurfl));
            }
            catch (Exception e)
            {
                string msg= String.Format("Error downloading WURFL update from '{0}'", remoteWurfl);
                logger.Error(msg, e);
                appLogger.Error(msg, e);
                throw e;
            }

            bool needSaving = false;

            // Taken once, so that a reload on another thread cannot clear it midway. An index that
            // no request has loaded yet, or that a reload cleared, is loaded now; one that fails
            // to load counts as missing.
            WurflIndex index = this.index;
            if (index == null)
            {
                try
                {
                    index = Index;
                }
                catch (Exception)
                {
                }
            }
            // Checksums are compared as hyphenated hex strings of the hash bytes.
            if (index != null)
            {

                // Manifest
                if (BitConverter.ToString(remoteWurflIndex.Manifest.Checksum.Hash) != BitConverter.ToString(index.Manifest.Checksum.Hash))
                {
                    logger.Warn(String.Format("Need saving, Manifest checksum differs, '{0}' old {1} != new {2}",
                                              remoteWurflIndex.Manifest.Uri,
                                              BitConverter.ToString(index.Manifest.Checksum.Hash),
                                              BitConverter.ToString(
                                                  remoteWurflIndex.Manifest.Checksum.Hash)
                                     ));
                    needSaving = true;
                }
                else
                {
                    logger.Debug(String.Format(
                                     "Manifest checksum OK, '{0}' old {1} == new",
                                     remoteWurflIndex.Manifest.Uri,
                                     BitConverter.ToString(index.Manifest.Checksum.Hash)
                                     ));
                }

                // Data file
                if (BitConverter.ToString(remoteWurflIndex.Manifest.DataRef.Checksum.Hash) != BitConverter.ToString(index.Manifest.DataRef.Checksum.Hash))
                {
                    logger.Warn(String.Format("Need saving, data file differs, '{0}' old {1} new {2}",
                                              remoteWurflIndex.Manifest.DataRef.Src,
                                              BitConverter.ToString(index.Manifest.DataRef.Checksum.Hash),
                                              BitConverter.ToString(
                                                  remoteWurflIndex.Manifest.DataRef.Checksum.Hash)));
                    needSaving = true;

                }
                else
                {
                    logger.Debug(String.Format(
                                     "data file OK, '{0}' old {1} == new",
                                     remoteWurflIndex.Manifest.DataRef.Src,
                                     BitConverter.ToString(index.Manifest.DataRef.Checksum.Hash)
                                     ));
                }

                // Patch file(s)
                int i;
                // Patches are matched by position, not by name. With three local and two remote
                // patches, positions 0 and 1 are compared, and the loop below flags local patch 2
                // as extra.
                for (i = 0; i < index.Patches.Length && i < remoteWurflIndex.Patches.Length; i++)
                {

                    if (
                        BitConverter.ToString(remoteWurflIndex.Patches[i].Src.Checksum.Hash) !=
                             BitConverter.ToString(index.Patches[i].Src.Checksum.Hash)
                        )
                    {
                        logger.Warn(String.Format("Need saving, patch file differs, '{0}' old {1} new {2}",
                                             remoteWurflIndex.Patches[i].Src.Src,
                                             BitConverter.ToString(index.Patches[i].Src.Checksum.Hash),
                                             BitConverter.ToString(
                                                 remoteWurflIndex.Patches[i].Src.Checksum.Hash)
                                             ));
                        needSaving = true;

                    }
                    else
                    {
                        logger.Debug(String.Format(
                                         "data file OK, '{0}' old {1} == new",
                                         remoteWurflIndex.Patches[i].Src.Src,
                                         BitConverter.ToString(index.Patches[i].Src.Checksum.Hash)
                                         ));
                    }

                }
                for (; i < index.Patches.Length; i++)
                {
                    logger.Warn(String.Format("Need saving, extra patch, '{0}'",
                                                 index.Patches[i].Src.Src));
                    needSaving = true;
                }
                // Runs only when the remote list is the longer one, because the previous loop
                // already pushed i to the local count.
                for (; i < remoteWurflIndex.Patches.Length; i++)
                {
                    logger.Warn(String.Format("Need saving, missing patch, '{0}'",
                                                 remoteWurflIndex.Patches[i].Src.Src));
                    needSaving = true;
                }

            } else
            {
                // Also reached when loading the local index threw, because that exception was
                // swallowed above.
                logger.Warn("Need saving, local manifest corrupt or missing");
                needSaving = true;
            }

            if (!needSaving)
            {
                logger.Info("WURFL already up-to-date");
                return;
            }

            SaveIndex(remoteWurflIndex);
        }

        /// <summary>
        /// With autoReload the index is cleared and watchers removed before writing, so the save's
        /// own file writes do not schedule a reload; afterwards it reloads from disk and raises
        /// ManifestChanged.
        /// </summary>
        private void SaveIndex(WurflIndex newIndex)
        {
            WurflUploader uploader = new WurflUploader();
            try
            {
                logger.Debug(String.Format("Saving to '{0}'", manifest));
                if (autoReload)
                {
                    index = null;
                    Unwatch();
                }
                // FileMode.Create truncates the existing manifest files rather than appending to
                // them.
                uploader.Mode = FileMode.Create;
                uploader.Share = FileShare.ReadWrite;
                uploader.SaveWurfl(newIndex, manifest);
                // now topical, since mem and disk are the same
                logger.Info("WURFL database updated");
                // Reload this copy again just to be sure.
                // Otherwise the hash check for not of the files
                // could fault and cause unnecessary updates
                // later
                if (autoReload)
                {
                    // Reloading reads the files just written, which restores the watches and makes
                    // later Sync checksums match the disk.
                    LoadIndex();
                    FireManifestChanged();
                }

            }
            catch (Exception e)
            {
                string msg= String.Format("Wurfl local save to '{0}' failed", manifest);
                logger.Error(msg, e);
                appLogger.Error(msg, e);
                throw e;
            }
            finally
            {
                // Only logs; it reports whether the index field is set, which without autoReload
                // is the untouched in-memory index.
                if (index == null)
                    logger.Error("Save failed, will reload from file.");
                else
                {
                    logger.Debug("Index is saved and reloaded");
                }
            }


        }

        
        /// <summary>
        /// With autoReload it saves the current in-memory index at once; otherwise it defers the
        /// save through ScheduleSave.
        /// </summary>
        public void SaveIndex()
        {
            if (autoReload) SaveIndex(index);
            else ScheduleSave();
        }

        /// <summary>
        /// Each call restarts a 10000 ms one-shot countdown, so a burst of calls ends in a single
        /// save 10 s after the last one.
        /// </summary>
        private void ScheduleSave()
        {
            if (m_saveTimer == null) m_saveTimer = new Timer(new TimerCallback(SaveDelayExpired), null, (System.Threading.Timeout.Infinite), System.Threading.Timeout.Infinite);
            int saveDelay = 10000;
            logger.Debug(String.Format("Will save index in {0}ms", saveDelay));
            m_saveTimer.Change(saveDelay, System.Threading.Timeout.Infinite);
            logger.Debug("Force notify");
            // Subscribers are told right away, before the delayed write happens.
            FireManifestChanged();
        }

        private void SaveDelayExpired(object state)
        {
            logger.Debug(String.Format("Save delay expired,  save index now"));
            // Saves whatever the index field holds when the timer fires.
            SaveIndex(index);
        }



    }

}
