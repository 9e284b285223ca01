using System;
using System.Collections;
using log4net;

namespace Albezo.Wurfl
{
	/// <summary>
	/// Index over one base data set plus any number of patches; devices are keyed by id, by exact
	/// user agent and by user-agent prefix in a trie.
	/// </summary>
	public class WurflIndex
	{
		static readonly ILog logger = LogManager.GetLogger(typeof(WurflIndex));	

		WurflData wurfl;
		public WurflManifest Manifest;

		// All known wurfl/patches
		ArrayList patches = new ArrayList();
		// Patches merged by ImportPatch
		ArrayList imported = new ArrayList();

		// We maintain two views of the deviceids and useragents:
		// - arrays (string[]) which are handed out to uses via properties as catalog of devicess
		// - lists (ArrayList) which we append to during load operation
		string[] idArray;
		ArrayList idList;
		Hashtable idMap;
		
		string[] uaArray;
		ArrayList uaList;
		Hashtable uaMap;
		
		Patricia trie;
		Hashtable looseCache = new Hashtable();
		// At this many user agents the loose cache is emptied, so that it stays bounded.
		const int MaxLooseCache = 1000;

		Hashtable internalizedMap = new Hashtable(1000, 0.5f);
		ArrayList internalizedList = new ArrayList(1000);

		WurflGenericDeviceIndex fGenericDeviceIndex;
		
		
		public WurflIndex()
		{
		}


		/// <summary>
		/// Builds all lookup tables from the loaded data. The collections, the generic device and
		/// the loose cache are reset here, so any previously indexed devices are dropped.
		/// </summary>
		private void BuildIndex()
		{
			// A data set without a device list gives an empty index.
			int count = wurfl.Devices != null ? wurfl.Devices.Device.Count : 0;
			idMap = new Hashtable(count, 0.75f);
			uaMap = new Hashtable(count, 0.75f);
			idList = new ArrayList(count*2);
			uaList = new ArrayList(count*2);
			trie = new Patricia();
			fGenericDeviceIndex = null;
			looseCache.Clear();
			if (wurfl.Devices != null)
			{
				foreach (WurflDevice device in wurfl.Devices.Device)
				{
					PatchDevice(device, wurfl);
				}
			}
		}

		public WurflData Load(WurflData wurfl)
		{
			this.wurfl = wurfl;
			BuildIndex();
			return wurfl;
		}

		public WurflPatch Patch(WurflPatch patch)
		{
			patches.Add(patch);
			
			foreach (WurflDevice patchDevice in patch.Devices.Device)
			{
				if (patchDevice == null) throw new NullReferenceException("patchDevice is null");
				try
				{
					PatchDevice(patchDevice, patch);
				}
				catch (Exception ex)
				{
					string message = String.Format("Error loading device with id=\"{0}\" userAgent=\"{1}\"", patchDevice.Id, patchDevice.UserAgent); 
					throw new Exception(message, ex);
				}
			}

			return patch;
		}
		
		/// <summary>
		/// Registers a device, or merges it into the existing entry with the same id. The first
		/// device with id "generic" becomes the generic device. Later "generic" entries are merged
		/// into it like any other device.
		/// </summary>
		internal WurflDeviceIndex PatchDevice(WurflDevice patchDevice, WurflAbstractBase patch)
		{
			patchDevice.WurflData = patch;
			WurflDeviceIndex index = idMap[patchDevice.Id] as WurflDeviceIndex;
			WurflDeviceIndex other;
			if (patchDevice.Id == "generic" && null == fGenericDeviceIndex)
				other = fGenericDeviceIndex = new WurflGenericDeviceIndex(this, patchDevice);
			else
				other = new WurflDeviceIndex(this, patchDevice);
			
			if (index == null)
			{				
				try
				{
					idMap[patchDevice.Id] = other;
					idList.Add(patchDevice.Id);
					// Cleared so the next AllDeviceIds call rebuilds the array from the list.
					idArray = null;
					
					// A second device with the same user agent replaces the earlier one in this
					// map. Both still appear in AllUserAgents.
					uaMap[patchDevice.UserAgent] = other;
					uaList.Add(patchDevice.UserAgent);
					uaArray = null;

					// A cached loose match for this exact user agent would point at an older
					// device, so it must be dropped now that an exact entry exists.
					looseCache.Remove(patchDevice.UserAgent); //!!#252

					trie.Insert(patchDevice.UserAgent, other);
					
					index = other;
				}
				catch (Exception ex)
				{
					string message = String.Format("Error loading device with id=\"{0}\" userAgent=\"{1}\"", patchDevice.Id, patchDevice.UserAgent); 
					throw new Exception(message, ex);
				}				
			}
			else
			{
				// For an existing id the map entries and the trie are left as they are; only the
				// stored device takes on the patch.
				index.Patch(other);
			}
			return index;
		}
		
		
		public WurflData Wurfl
		{
			get { return wurfl; }
		}
		
		public WurflPatch[] Patches
		{
			get {return (WurflPatch[])patches.ToArray(typeof(WurflPatch)); }
		}

		public string[] AllDeviceIds
		{
			get
			{				
				if (idArray == null) idArray = (string[])idList.ToArray(typeof(string));
				return idArray;
			}
		}
		
		public string[] AllUserAgents
		{
			get
			{ 				
				if (uaArray == null) uaArray = (string[])uaList.ToArray(typeof(string));
				return uaArray;
			}
		}

		/// <summary>
		/// The "generic" device, the root for non-fallback'ing devices
		/// People who are loose in non-matched user agents are well advised to use this
		/// direct device.
		/// </summary>
		public WurflGenericDeviceIndex GenericDevice
		{
			get { return fGenericDeviceIndex; }
		}
		
		/// <summary>
		/// The most straightforward way to get a device by id
		/// </summary>
		public WurflDeviceIndex GetDeviceById(string id)
		{
			// Missing ids return null after logging. Found devices are resolved before they are
			// returned.
			WurflDeviceIndex index = idMap[id] as WurflDeviceIndex;
			if (index == null) logger.Error(String.Format("Device with id='{0}' not found", id));
			else index.Resolve();
			
			return index;
		}

		public WurflDeviceIndex this[string id]
		{
			get { return GetDeviceById(id); }
		}

		/// <summary>
		/// For completeness, let the index do the resolution. Note, this will do nothing for all practical 
		/// purposes, since we do the resolving in the first most obvious place.
		/// </summary>
		public void Resolve()
		{
		}

		/// <summary>
		/// Most straightforward way to get a device by user agent. This won't do fuzzy matching (stripping off OS versions in 
		/// case of a Nokia device and retrying), for that use the sophisticated methods of WurflRequestHandler.
		/// </summary>
		public WurflDeviceIndex GetDeviceByUa(string ua)
		{			
			WurflDeviceIndex index = uaMap[ua] as WurflDeviceIndex;
			if (index == null) logger.Warn(String.Format("Device with user_agent='{0}' not found", ua));
			else index.Resolve();
			return index;
		}
		
		/// <summary>
		/// Results are cached per requested user agent. The cache is cleared for user agents that
		/// are added later as exact entries, and as a whole when it holds MaxLooseCache of them.
		/// </summary>
		public WurflLooseMatch GetDeviceByUaLoose(string ua)
		{
			WurflLooseMatch lm = looseCache[ua] as WurflLooseMatch;
			if (lm == null)
			{
				string residue;
				// Residue is the part of the requested user agent that was not matched in the
				// trie.
				Patricia node = trie.LookupLoose(ua, out residue);
				// A node without its own device falls back to Max() beneath it; the result is cast
				// without a null check.
				if (node.Value == null) node = node.Max(); //fall back on next "more generic" device.
				WurflDeviceIndex index = (WurflDeviceIndex)node.Value;
				index.Resolve();
				
				if (looseCache.Count >= MaxLooseCache) looseCache.Clear();
				looseCache[ua] = lm = new WurflLooseMatch(ua, index, residue);
			}
			return lm;
		}		
		
		
		/// <summary>
		/// Convert an internal property name to an id index.
		/// </summary>
		/// <param name="capabilityName">The Wurfl name of a capability</param>
		/// <param name="addMissing">If true a missing capability name will be added, otherwise -1 is returned</param>
		/// <returns>An internal index for this capability</returns>
		internal int Internalize(string capabilityName, bool addMissing)
		{
			int result;
			
			object o = internalizedMap[capabilityName];
			if (o != null)
            {
                result = (int)o;
            }
            else
            {
                if (addMissing) internalizedMap[capabilityName] = result = internalizedList.Add(capabilityName);
                else result = -1;
            }
			return result;
		}
		
		
		/// <summary>
		/// Merges a patch into devices that are already indexed. A device with an unknown id must
		/// name a known fallback and must not reuse an existing user agent; otherwise
		/// WurflImportException is thrown.
		/// </summary>
		public void ImportPatch(WurflPatch patch)
		{
			// check that we don't import a previously imported patch.
			foreach(WurflPatch p in Patches)
			{
				// Reference equality only: a separately loaded copy of the same patch is not
				// detected.
				if (object.ReferenceEquals(p, patch)) 
					throw new WurflImportException(String.Format("Import failed, patch already part of the index"));
			}
			if (imported.Contains(patch))
				throw new WurflImportException(String.Format("Import failed, patch already imported"));
			imported.Add(patch);
			
			/* The general idea of this algorithm is:
			 * - start matching ids, if device root is found, start trying to find user agents
			 * in DAG underneath it.
			 * - Two cases: user agent found as child of start node (simplest), if not 
			 * user agent might be found elsewhere in that case we fail.
			 * - After import consistence validation is done in with Resolve.
			 * - dependencies: The other Resolve call also drags in dependencies. Redundant 
			 * devices (with identical as in: CapabilityEqual capabilities) are deliberately not 
			 * pruned away. It would add complexity especially in external code...
			 */
			foreach (WurflDevice device in patch.Devices.Device)
			{
				WurflDeviceIndex index = GetDeviceById(device.Id);
				
				// if there's no device yet, find fallback and inherit
				// counter example: static nokia devices, they are fallback_roots
				if (index == null)
				{
					WurflDeviceIndex parent = GetDeviceById(device.FallbackId);
					if (parent == null) throw new WurflImportException(String.Format("Import failed, device id='{0}' has unknown fallback '{1}'", device.WurflData?.Src?.Src + "::" + device.Id, device.FallbackId));
					WurflDeviceIndex already = GetDeviceByUa(device.UserAgent);
					if (already != null) throw new WurflImportException(String.Format("Import failed, device id='{0}' user_agent='{1}' already found at device='{2}'", device.WurflData?.Src?.Src + "::" + device.Id, device.UserAgent, already.Device.WurflData.Src.Src + "::" + already.Device.Id));
					
					// The device is created as a child of its fallback. ActualDeviceRoot is parsed
					// as a boolean string, for example "true".
					index = parent.Inherit(device.Id, device.UserAgent, Convert.ToBoolean(device.ActualDeviceRoot));
				}
				
				index.ImportPatch(device);
			}
		}


		public WurflPatch Diff(WurflIndex that)
		{
			WurflPatch patch = new WurflPatch();
			patch.Version.Ver = String.Format("Diff from '{0}'\r\n          to '{1}", wurfl.Version.Ver, that.wurfl.Version.Ver);
			patch.Version.LastUpdated = DateTime.Now.ToString("s");

			// generic goes first, so that the capabilities it defines anew exist before any other
			// device of the patch uses them.
			ArrayList ids = new ArrayList(that.AllDeviceIds);
			ids.Remove("generic");
			ids.Insert(0, "generic");
			foreach (string id in ids)
				DiffDevice(that.GetDeviceById(id), patch);
			return patch;
		}

		/// <summary>
		/// Adds a device of another index to a diff patch. A device this index lacks goes in whole,
		/// after its fallback, with the capabilities it defines itself; a device in both goes in
		/// with each capability whose value differs, and only if there is one.
		/// </summary>
		private void DiffDevice(WurflDeviceIndex thatDevice, WurflPatch patch)
		{
			string id = thatDevice.Device.Id;
			if (patch.Devices[id] != null) return;
			WurflDeviceIndex thisDevice = idMap[id] as WurflDeviceIndex;

			WurflDevice device = new WurflDevice();
			device.Id = id;
			device.UserAgent = thatDevice.Device.UserAgent;
			device.FallbackId = thatDevice.Device.FallbackId;
			if (thisDevice == null)
			{
				if (idMap[device.FallbackId] == null) DiffDevice(thatDevice.Fallback, patch);
				if (object.ReferenceEquals(thatDevice.ActualDeviceRoot, thatDevice)) device.ActualDeviceRoot = "true";
			}
			else thisDevice.Resolve();

			foreach (WurflCapability cap in thatDevice.GetCapabilities())
			{
				if (cap == null) continue;
				if (thisDevice == null ? cap.Device.Id != id : thisDevice[cap.Name] != null && thisDevice[cap.Name].Value == cap.Value) continue;
				WurflGroup group = device[cap.Group.Id];
				if (group == null)
				{
					group = new WurflGroup();
					group.Id = cap.Group.Id;
					device.Add(group);
				}
				WurflCapability copy = new WurflCapability();
				copy.Name = cap.Name;
				copy.Value = cap.Value;
				group.Add(copy);
			}
			if (thisDevice == null || device.Group.Count > 0) patch.Devices.Add(device);
		}
	}
	
	
	
	public class WurflImportException : Exception
	{
		internal WurflImportException(string message) : base(message)
		{
		}
	}

	public class WurflLooseMatch
	{
		public enum MatchQuality{EXACT, REVISION_MISMATCH, LOOSE, SUSPICIOUS};
		string requestedUa;
		WurflDeviceIndex index;
		string residue;
		MatchQuality quality;

        /// <summary>
        /// internal constructor.
        /// </summary>
		internal WurflLooseMatch(string requestedUa, WurflDeviceIndex index, string residue)
		{
			this.requestedUa = requestedUa;
			this.index = index;
			this.residue = residue;
			this.quality = GetQuality();
		}

		public WurflDeviceIndex Index
		{
			get { return index; }
		}

		public string Residue
		{
			get { return residue; }
		}

		public string RequestedUA
		{
			get { return requestedUa; }
		}
		
		public MatchQuality Quality
		{
			get
			{
				return quality;
			}
		}

		/// <summary>
		/// Same user agent gives EXACT. If the prefix before the first '/' matches and the rest
		/// differs only in standalone digit runs, the result is REVISION_MISMATCH. Any other
		/// same-prefix match is LOOSE, unless the prefix is "Mozilla", which is rated SUSPICIOUS.
		/// </summary>
		private MatchQuality GetQuality()
		{
			if (requestedUa == index.Device.UserAgent) return MatchQuality.EXACT;
			
			string[] reqInParts = requestedUa.Split("/".ToCharArray(), 2);
			string[] prevInParts = index.Device.UserAgent.Split("/".ToCharArray(), 2);
						
			/* deduct quality by comparing the pred_ua with req_ua. We assume same vendor */
			if (reqInParts[0] == prevInParts[0]){
			    if (reqInParts.Length == 2 && prevInParts.Length == 2 && Wash(reqInParts[1]) == Wash(prevInParts[1]))
			        return MatchQuality.REVISION_MISMATCH;
			        
			    if (reqInParts[0] != "Mozilla") return MatchQuality.LOOSE;
			 }
			    
			 return MatchQuality.SUSPICIOUS;
		}

		private string Wash(string uaSubstring)
		{
			// Replaces every digit run not touching letters, for example "Profile/MIDP-2.0"
			// becomes "Profile/MIDP- @@@ . @@@ ", so version numbers do not affect the comparison.
			System.Text.RegularExpressions.Regex re = new System.Text.RegularExpressions.Regex(@"(?<=[^0-9a-zA-Z]|^)[0-9]+(?=[^0-9a-zA-Z]|$)");
			
			return re.Replace(uaSubstring, " @@@ ");
		}
	}

}
