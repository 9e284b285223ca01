using System;
using System.Collections;
using System.IO;
using System.Security.Cryptography;
using System.Xml;
using System.Xml.Serialization;
using log4net;
 

namespace Albezo.Wurfl
{
	/// <summary>
	/// Support base for serializing WURFL objects.
	/// </summary>
	/// <remarks>
	/// Subclasses allow de-serializing a wurfl_manifest, a
	/// a Wurfl device definition or a Wurfl device patch definition.
	/// </remarks>
	public abstract class WurflAbstractBase
	{
		/// <summary>
		/// Manifest upcall.
		/// </summary>
		[XmlIgnore()] public WurflRef Src;
		/// <summary>
		/// Gets the version of the document.
		/// </summary>
		[XmlElement("version")] public Albezo.Wurfl.WurflVersion Version = new Albezo.Wurfl.WurflVersion();
		/// <summary>
		/// The device definitions
		/// </summary>
		[XmlElement("devices")] public Albezo.Wurfl.WurflDevices Devices = new Albezo.Wurfl.WurflDevices();

	}


	/// <summary>
	/// The root of a WURFL manifest that ties 
	/// together the WURFL device definition and any patches. 
	/// </summary>
	[XmlRoot("wurfl_manifest")]
	public class WurflManifest
	{
		/// <summary>
		/// Meta data about the WURFL manifest.
		/// </summary>
		[XmlElement("version")] public Albezo.Wurfl.WurflVersion Version;
		/// <summary>
		/// The actual device definitions.
		/// </summary>
		[XmlElement("wurfl")] public Albezo.Wurfl.WurflRef DataRef;
		/// <summary>
		/// URI of the manifest file.
		/// </summary>
		[XmlIgnore()] public System.Uri Uri;
		/// <summary>
		/// md5 checksum of the manifest file, just to determine whether this file has changed.
		/// </summary>
		[XmlIgnore()] public System.Security.Cryptography.MD5 Checksum;
		/// <summary>
		/// WURFL patch definitions
		/// </summary>
		[XmlElement("wurfl_patch", typeof(WurflRef))] public ArrayList PatchRef = new ArrayList();


		/// <summary>
		/// Find an existing patch with the given src file path and sets it as the last patch,
		/// of it doesn't exist adds a new patch to the manifest.
		/// </summary>
		/// <param name="extraPatchSrc">the extra patches file path. converted to ref and patchref.path before comparison</param>
		/// <returns>a (bencode) reference to the patch</returns>
		/// <remarks>
		/// Any changes to the patch after this call will result in lost information.<br/>
		/// Remember to increment the patches timestamp and mark WurflRef.NeedsSaving<br/>
		/// A better aproach here might be accepting a WurflRef directly, 
		/// bencoded by the uploader.
		/// </remarks>
		public WurflPatch OverridePatches(string extraPatchSrc)
		{
			// An existing patch is reused only when it is already the last entry of PatchRef.
			// Otherwise an ArgumentException is thrown before anything is changed. Matching is by
			// exact string equality on Src.
			WurflRef extraPatch = null;
			foreach (WurflRef patchRef in PatchRef)
			{
				if (patchRef.Src == extraPatchSrc)
				{
					if ( PatchRef.IndexOf(patchRef) != PatchRef.Count-1) 
						throw new ArgumentException(String.Format("Cannot use patch {0} to override. Must be last patch in manifest", extraPatchSrc));
					extraPatch = patchRef;
					break;
				}
			}
			// No patch has this path yet, so a new one is appended at the end. Its Src and Patches
			// are both the given path, and its PatchesRef points at itself.
			if (extraPatch == null)
			{
				extraPatch = new WurflRef();
				extraPatch.Manifest = this;
				PatchRef.Add(extraPatch);
				extraPatch.Src = extraPatchSrc;
				extraPatch.Patches = extraPatchSrc;
				extraPatch.PatchesRef = extraPatch;
				// Data is still null here, so the NeedsSaving setter only sets the flag and does
				// not stamp a time; the stamp happens below.
				extraPatch.NeedsSaving = true; // to create reference if it doesn't exist yet
				WurflPatch data = new WurflPatch();
				extraPatch.Data = data;
				data.Src = extraPatch;
				data.Version = new WurflVersion();
				// The version text is built from the runtime type name and the path, for example
				// "Albezo.Wurfl.WurflManifest runtime changes (patch.xml)".
				data.Version.Ver = String.Format("{0} runtime changes ({1})",GetType().FullName,extraPatchSrc);

			}
			// The "s" format is the sortable ISO 8601 pattern in local time with no zone offset.
			// It is stamped on every call, not only when the patch is new.
			extraPatch.Data.Version.LastUpdated = DateTime.Now.ToString("s");
			// DataRef must already be set, or this throws a NullReferenceException. The data
			// document and every patch, including this one, are repointed at this patch as their
			// Patches target.
			DataRef.PatchesRef = extraPatch;
			DataRef.Patches = extraPatch.Src;
			foreach (WurflRef patchRef in PatchRef)
			{
				patchRef.PatchesRef = extraPatch;
				patchRef.Patches = extraPatch.Src;
			}
			// This flags only the manifest. A reused patch's own NeedsSaving is left as it was.
			NeedsSaving = true;
			// The as cast gives null if the found ref's Data is not a WurflPatch.
			return extraPatch.Data as WurflPatch;
		}

		/// <summary>
		/// Clear all patches, create a new patch with the given src file path and 
		/// set it as the only patch in the list.
		/// </summary>
		/// <param name="extraPatchSrc">the extra patches file path. converted to ref and patchref.path before comparison</param>
		/// <returns>a (bencode) reference to the patch</returns>
		/// <remarks>
		/// Any changes to the patch after this call will result in lost information.<br/>
		/// Remember to mark WurflRef.NeedsSaving
		/// A better aproach here might be accepting a WurflRef directly, 
		/// bencoded by the uploader.
		/// </remarks>
		public WurflPatch ForceOverridePatches(string extraPatchSrc)
		{
			// Unlike OverridePatches, a matching patch at any position is accepted; it is then
			// moved to the end instead of being rejected.
			WurflRef extraPatch = null;
			foreach (WurflRef patchRef in PatchRef)
			{
				if (patchRef.Src == extraPatchSrc)
				{
					extraPatch = patchRef;
					break;
				}
			}
			if (extraPatch == null)
			{
				extraPatch = new WurflRef();
				extraPatch.Manifest = this;
				PatchRef.Add(extraPatch);
				extraPatch.Src = extraPatchSrc;
				extraPatch.Patches = extraPatchSrc;
				extraPatch.PatchesRef = extraPatch;
				extraPatch.NeedsSaving = true; // to create reference if it doesn't exist yet
				WurflPatch data = new WurflPatch();
				extraPatch.Data = data;
				data.Src = extraPatch;
				data.Version = new WurflVersion();
				data.Version.Ver = String.Format("{0} runtime changes ({1})",GetType().FullName,extraPatchSrc);
			} else {
				// Make sure it is the last patch in list
				if (PatchRef.IndexOf(extraPatch) != PatchRef.Count-1 && PatchRef.IndexOf(extraPatch) != -1) {
					// The found patch is swapped with the last entry, not shifted, so the order of
					// the others changes. For example [a, b, c] with a found becomes [c, b, a].
					PatchRef[PatchRef.IndexOf(extraPatch)] = PatchRef[PatchRef.Count-1];
					PatchRef[PatchRef.Count-1] = extraPatch;
				}
			}
			// Same repointing as in OverridePatches: the stamp, the DataRef and all PatchRef
			// entries end up targeting this patch.
			extraPatch.Data.Version.LastUpdated = DateTime.Now.ToString("s");
			DataRef.PatchesRef = extraPatch;
			DataRef.Patches = extraPatch.Src;
			foreach (WurflRef patchRef in PatchRef)
			{
				patchRef.PatchesRef = extraPatch;
				patchRef.Patches = extraPatch.Src;
			}
			NeedsSaving = true;
			return extraPatch.Data as WurflPatch;
		}

		/// <summary>
		/// Flag the WURFL as "over-ridden" or somehow changed (for instance with pathces).
		/// This is used to determine whether WURFL needs to be saved to disk, for example.
		/// </summary>
		[XmlIgnore()]
		public Boolean NeedsSaving = false;
	}


	/// <summary>
	/// A reference to a WURFL document like a WurflManifest or WurflPatch.
	/// </summary>
	public class WurflRef
	{
		/// <summary>
		/// File system path or http url to a WURFL document like a WurflManifest or WurflPatch.
		/// </summary>
		[XmlAttribute("src")] public String Src;
		/// <summary>
		/// When patches is null, Patches reads as Src, so a ref without a patches attribute targets
		/// its own document. The getter never returns null while Src is set, so the attribute is
		/// serialized as well.
		/// </summary>
		private String patches;

		/// <summary>
		/// File system path or http url to WURFL document <c>path</c> relates to. 
		/// </summary>
		[XmlAttribute("patches")] 
		public String Patches 
		{
			get { return patches!=null ? patches : Src; }
			set { patches = value; }
		}

		/// <summary>
		/// In-memory <see cref="WurflManifest"/> instance.
		/// </summary>
		[XmlIgnore()] public WurflRef PatchesRef;
		/// <summary>
		/// In-memory <see cref="WurflManifest"/> instance.
		/// </summary>
		[XmlIgnore()] public WurflManifest Manifest;
		/// <summary>
		/// In-memory <see cref="WurflData"/> or <see cref="WurflPatch"/> instance.
		/// </summary>
		[XmlIgnore()] public WurflAbstractBase Data;
		/// <summary>
		/// md5 checksum of the file.
		/// </summary>
		[XmlIgnore()] public System.Security.Cryptography.MD5 Checksum;

		/// <summary>
		/// Flag the WURFL as "over-ridden" or somehow changed (for instance with pathces).
		/// This is used to determine whether WURFL needs to be saved to disk, for example.
		/// </summary>
		/// <remarks>
		/// Also sets the version data version to current when set.
		/// </remarks>
		public Boolean NeedsSaving {
			get { return fNeedsSaving; }
			// The time is stamped on every set, including a set to false, but only once Data and
			// its Version exist.
			set { 
				fNeedsSaving = value;
				if (Data != null && Data.Version != null) Data.Version.LastUpdated = DateTime.Now.ToString("s");
			}
		}
		[XmlIgnore()]
		private Boolean fNeedsSaving = false;


	}

	/// <summary>
	/// The core wurfl device definition.
	/// </summary>
	[XmlRoot("wurfl")]
	public class WurflData : WurflAbstractBase
	{
	}

	/// <summary>
	/// A WURFL patch definition. New or overriding device and capability definitions.
	/// </summary>
	[XmlRoot("wurfl_patch")]
	public class WurflPatch : WurflAbstractBase
	{
	}

	/// <summary>
	/// WURFL manifest, patch or WURFL core version meta data.
	/// </summary>
	public class WurflVersion
	{
		/// <summary>
		/// vender specific version information string, like "1.0 (Build 147)"
		/// </summary>
		[XmlElement("ver")] public string Ver = "Undefined";
		/// <summary>
		/// ISO timestamp, like "2002-01-31T13:00:00"
		/// </summary>
		[XmlElement("last_updated")] public string LastUpdated = "Undefined";


		/// <summary>
		/// Any extra vendor specific metadata
		/// </summary>
		[XmlAnyElement] public XmlNode[] Misc;
	}

	/// <summary>
	/// A collection of <see cref="WurflDevice">WURFL device definitions</see>.
	/// </summary>
	public class WurflDevices
	{
		/// <summary>
		/// The index is built lazily from Device on the first lookup or Add. Items added to or
		/// removed from the Device list directly after that are not seen by lookups.
		/// </summary>
		private Hashtable DeviceIndex;
		/// <summary>
		/// An indexed accessor to the WURFL device definitions.
		/// </summary>
		[XmlIgnore()]
		public WurflDevice this[string id]
		{
			get
			{
				if (DeviceIndex == null)
					InitIndex();
				// An unknown id returns null. A null id throws, because Hashtable rejects null
				// keys.
				return (WurflDevice) DeviceIndex[id];
			}
		}
		private void InitIndex()
		{
			// With duplicate Ids in Device, the later entry wins in the index, because indexer
			// assignment overwrites instead of throwing.
			DeviceIndex = new Hashtable(Device.Count); 
			foreach (WurflDevice device in Device)
				DeviceIndex[device.Id] = device;
		}

		/// <summary>
		/// Index new or overriding device definitions
		/// </summary>
		/// <param name="device">A new or overriding WURFL device definition</param>
		public void Add(WurflDevice device)
		{
			if (DeviceIndex == null)
				InitIndex();
			// A replacement keeps the old entry's position, so the list order stays stable. New
			// ids go at the end.
			WurflDevice existing = this[device.Id];
			int pos = Device.Count;
			if (existing != null)
			{
				pos = Device.IndexOf(existing);
				Device.Remove(existing);
			}
			Device.Insert(pos, device);
			DeviceIndex[device.Id] = device;
		}

		/// <summary>
		/// The WURFL device definitions
		/// </summary>
		[XmlElement("device", typeof(WurflDevice))] public ArrayList Device = new ArrayList();
	}

	/// <summary>
	/// WURFL device definition. A device is identified by it's unique 
	/// <see cref="UserAgent">User-Agent</see> eg. <c>"Mozilla/4.0 (Nokia 3650)"</c>. 
	/// Other devices can be identified by X-headers defined by the 
	/// <a href="http://www.w3c.org/Mobile/"><abbr title="Open Mobile Alliance">W3C</abbr> 
	/// </a>.
	/// </summary>
	public class WurflDevice
	{
		/// <summary>
		/// Used for serialiazing.
		/// </summary>
		[XmlAttribute("user_agent")] public String UserAgent;
		/// <summary>
		/// Identifier of a device like <code>generic_wml_bb4_1</code>
		/// </summary>
		/// <remarks>
		/// Used for serialiazing.
		/// </remarks>
		[XmlAttribute("fall_back")] public String FallbackId;
		/// <summary>
		/// Used for serialiazing.
		/// </summary>
		[XmlAttribute("id")] public String Id;
		/// <summary>
		/// Exposed even in browscap mode (see example) as <c>browserId</c> property
		/// </summary>
		/// <example>
		/// If my user agent was know it would report the following:
		/// <code>Request[@"browserId"];</code>
		/// On a nokia 7610 this correctly yields 
		/// <code>nokia_series60_ver2</code>
		/// </example>
		[XmlAttribute("actual_device_root")] public String ActualDeviceRoot;
		/// <summary>
		/// Back-reference to the WurflDocument (defined as <see cref="WurflData"/> or <see cref="WurflPatch"/>) the device is declared in.
		/// </summary>
		[XmlIgnore()] public Albezo.Wurfl.WurflAbstractBase WurflData;
		
		/// <summary>
		/// Index of groups in a device. Though present from beginning we keep allocation to a minimum.
		/// </summary>
		private Hashtable GroupIndex;

		/// <summary>
		/// Convenience access to indexed lookup of a the device properties by ID.
		/// </summary>
		/// <param name="id">The <see cref="WurflGroup.Id">group ID</see> like <code>digimarc</code>.</param>
		[XmlIgnore()] public Albezo.Wurfl.WurflGroup this[string id]
		{
			get
			{
				if (GroupIndex == null)
					InitIndex();
				return (WurflGroup) GroupIndex[id];
			}
		}

		/// <summary>
		/// Same lazy index as WurflDevices, keyed by group Id. Changes made directly to Group after
		/// the first lookup are not reflected.
		/// </summary>
		private void InitIndex()
		{
			GroupIndex = new Hashtable(Group.Count);
			foreach (WurflGroup group in Group)
				GroupIndex[group.Id] = group;
		}

		/// <summary>
		/// Indexes the capabilites of the device or some section thereof.
		/// </summary>
		/// <param name="group">The collection of properties to add to the device.</param>
		public void Add(WurflGroup group)
		{
			if (GroupIndex == null)
				InitIndex();
			// A group with an existing Id replaces the old one in place; it is not merged with it.
			WurflGroup existing = this[group.Id];
			int pos = Group.Count;
			if (existing != null)
			{
				pos = Group.IndexOf(existing);
				Group.Remove(existing);
			}
			Group.Insert(pos, group);
			GroupIndex[group.Id] = group;
		}

		/// <summary>
		/// Normalises a missing or blank user agent to an empty string.
		/// </summary>
		/// <param name="ua">The user agent</param>
		/// <returns>An empty string if the user agent is missing or blank, otherwise the user agent.</returns>
		public static String ProperUserAgent(String ua)
		{
			// Whitespace-only input becomes "". Any other input is returned untrimmed, so
			// surrounding spaces still count in cache keys.
			if (ua == null || ua.Trim().Length == 0)
				return "";
			else
				return ua;
		}

		/// <summary>
		/// WURFL user agent definition groups
		/// </summary>
		[XmlElement("group", typeof(WurflGroup))] public ArrayList Group = new ArrayList();
	}

	/// <summary>
	/// A group of like capabilities
	/// </summary>
	public class WurflGroup
	{
		/// <summary>
		/// Used for serializing
		/// </summary>
		[XmlAttribute("id")] public String Id;

		/// <summary>
		/// Index of the <see cref="WurflGroup.Capability">capabilities</see> of a <see cref="WurflGroup">WURFL device capability group</see>.
		/// </summary>
		private Hashtable CapabilityIndex;
		/// <summary>
		/// Convenience access to indexed lookup of a device capability by name.
		/// </summary>
		/// <param name="id">capability name like <code>xhtml_supports_pointing_imgmap</code>.</param>
		[XmlIgnore()] public WurflCapability this[string id]
		{
			get
			{
				if (CapabilityIndex == null)
					InitIndex();
				return (WurflCapability) CapabilityIndex[id];
			}
		}

		private void InitIndex()
		{
			// Keyed by capability Name. For duplicate names in Capability, the last one wins.
			CapabilityIndex = new Hashtable(Capability.Count);
			foreach (WurflCapability capability in Capability)
				CapabilityIndex[capability.Name] = capability;
		}

		/// <summary>
		/// Stores a capability with a group. Allows for patching by replacing.
		/// </summary>
		/// <param name="capability">WURFL device capability name and value.</param>
		public void Add(WurflCapability capability)
		{
			if (CapabilityIndex == null)
				InitIndex();
			// A patched capability replaces the earlier one at the same position in the list.
			WurflCapability existing = this[capability.Name];
			int pos = Capability.Count;
			if (existing != null)
			{
				pos = Capability.IndexOf(existing);
				Capability.Remove(existing);
			}
			Capability.Insert(pos, capability);
			CapabilityIndex[capability.Name] = capability;
		}

		/// <summary>
		/// Device capabilities.
		/// </summary>
		[XmlElement("capability", typeof(WurflCapability))] public ArrayList Capability = new ArrayList();
	}

	/// <summary>
	/// A WURFL capability name and value.
	/// </summary>
	public class WurflCapability
	{
		/// <summary>
		/// Used for serializing
		/// </summary>
		[XmlAttribute("name")] public String Name;
		/// <summary>
		/// Used for serializing
		/// </summary>
		[XmlAttribute("value")] public String Value;

		/// <summary>
		/// Back reference to device managing capability. Filled in automatically.
		/// </summary>
		[XmlIgnore()] public Albezo.Wurfl.WurflGroup Group;
		/// <summary>
		/// Back reference to device managing capability. Filled in automatically.
		/// </summary>
		[XmlIgnore()] public Albezo.Wurfl.WurflDevice Device;
	}

	/// <summary>
	/// Cheap implementation of patricia tree using serial list lookup.
	/// </summary>
	public class Patricia
	{
		private static readonly ILog logger = LogManager.GetLogger(typeof(Patricia));
		/// <summary>
		/// Children keep insertion order and are never sorted, so Min and Max follow the first and
		/// last inserted branch.
		/// </summary>
		private ArrayList children = new ArrayList();
		private Patricia parent;
		private string prefix;
		private object val;

		/// <summary>
		/// Initializes a new instance of the empty <see cref="Patricia"/> class.
		/// </summary>
		public Patricia()
		{
			// The root is marked by being its own parent. AbsolutePrefix and Depth stop there.
			parent = this;
			prefix = "";
			val = null;
		}

		private Patricia(string prefix, object val, Patricia parent)
		{
			this.parent = parent;
			this.prefix = prefix;
			this.val = val;
		}

		/// <summary>
		/// Provides text rendering of contents. Only useful for debugging.
		/// </summary>
		/// <returns>A simple strack trace implementation of the 
		/// whole <see cref="Patricia"/> tree.</returns>
		public override string ToString()
		{
			System.Text.StringBuilder buf = new System.Text.StringBuilder();
			string parPre = "";
			// Each node prints its parent's absolute prefix, its own prefix and its value, one
			// line per node, depth first.
			if (parent != null) parPre = parent.AbsolutePrefix;
			buf.Append(parPre);
			buf.Append(String.Format("{0} ({1})\n", prefix, val));
			if (children.Count > 0)
			{
				foreach (Patricia child in children)
					buf.Append(child.ToString());
			}
			return buf.ToString();
		}

		/// <summary>
		/// Add an entry to the tree.
		/// </summary>
		/// <param name="key">The word to add. eg. "apache"</param>
		/// <param name="val">The value referred to. eg. "miscellaneous server"</param>
		public void Insert(string key, object val)
		{
			Patricia child = null;
			int i = 0;
			int childNo = 0;
			// This picks the child sharing the longest leading run with key; on a tie the first
			// such child wins. For example, with children "nokia" and "mot", key "nokia6230" picks
			// "nokia" with i = 5.
			for (int j = 0; j < children.Count; j++)
			{
				int common = CommonPrefix(((Patricia) children[j]).prefix, key);
				if (common > i)
				{
					i = common;
					childNo = j;
					child = (Patricia) children[j];
				}
			}
			if (child != null)
			{
				// This is a partial match, so the child is split. For a child "nokia6230" and key
				// "nokia7610", i = 5: a new "nokia" node takes the child's slot, the old child
				// becomes "6230" under it, and "7610" is inserted below.
				if (i < child.prefix.Length)
				{
					// Their encounter is only partial
					Patricia split = new Patricia(child.prefix.Substring(0, i), null, this);
					children[childNo] = split; // replace
					child.prefix = child.prefix.Substring(i);
					split.children.Add(child); // nest old entry
					child.parent = split;
					child = split;
				}
				// if (i == child.prefix.Length) then we insert the remains' of the key in the remaining child node
				if (i == key.Length)
				{
					// When the key is used up, the value goes on the matched node. A second value
					// for the same key is logged and dropped, so the first one wins. If key text
					// remains, it is inserted recursively into the child.
					if (child.val == null) child.val = val;
					else
					{
						logger.WarnFormat("Patricia.Insert: Duplicate key '{0}'", key);
						return;
					}
				}
				else
				{
					// Possibly recursively nested insertion. Here follows prefix don't have anything 
					// in common with this node.
					child.Insert(key.Substring(i), val);
				}
			}
			else
			{
				// We add as last sibling
				Patricia last = new Patricia(key, val, this);
				// No child shares a first character with key, so key becomes a new leaf. An empty
				// key always lands here, so repeated empty keys add sibling nodes with empty
				// prefixes.
				children.Add(last);
			}
		}

		/// <summary>
		/// Count the equal characters of two string in sequential order starting from 0.
		/// </summary>
		/// <param name="a">First string.</param>
		/// <param name="b">Second string.</param>
		/// <returns>The length of the largest common sub-string.</returns>
		private static int CommonPrefix(string a, string b)
		{
			int i, max;
			// This compares ordinally and case-sensitively. "nokia" against "nokib" gives 4, and
			// an empty string gives 0. A null string throws.
			max = a.Length > b.Length ? b.Length : a.Length;
			for (i = 0; i < max; i++)
				if (a[i] != b[i])
					break;
			return i;
		}

		/// <summary>
		/// Finds the node b of the tree whoose node name b matches the first characters of <c>key</c>
		/// relatively far down in the tree. In case b.prefix == X an X could be returned in relKey.
		/// </summary>
		/// <param name="key">The fraction to look up.</param>
		/// <param name="relKey">The fraction from key that didn't partake in lookup decision.</param>
		/// <returns>Last node found. Could be root.</returns>
		public Patricia LookupLoose(string key, out string relKey)
		{
			// An empty key cannot lead any further down the tree
			if (key.Length > 0)
			{
				// Only children whose whole prefix starts key are kept, mapped by the key text
				// left after that prefix.
				Hashtable nextSteps = new Hashtable();
				int i;
				for (i = 0; i < children.Count; i++)
				{
					Patricia child = (Patricia) children[i];
					int common = CommonPrefix(child.prefix, key);
					if (common > 0)
					{
						if (common == child.prefix.Length)
						{
							// subtree is complete match. try looking there
							string nextKey = key.Substring(common);
							nextSteps.Add(nextKey, child);
						}
						else
						{
							// this doesn't match it all. don't look further
						}
					}
					else
					{
						// nothing matches here. don't look further
					}
				}

				if (nextSteps.Count > 0)
				{
					string recursedRelKey = "";
					Patricia best = null;
					int bestLength = 0;
					// find the best match of all next steps
					foreach (string nextKey in nextSteps.Keys)
					{
						// The candidate with the longest prefix is followed. Hashtable order is
						// unspecified, so equal lengths resolve arbitrarily.
						if (((Patricia)nextSteps[nextKey]).Prefix.Length > bestLength)
						{
							best = (Patricia) nextSteps[nextKey];
							bestLength = best.Prefix.Length;
							recursedRelKey = nextKey;
						}
					}
					if (best != null)
					{
						return best.LookupLoose(recursedRelKey, out relKey);
					}
				}
			}
			// If no child matches fully, this node is returned with the unconsumed remainder. With
			// "nokia" over "6230" and key "nokia7610", the result is the "nokia" node with relKey
			// "7610". Callers must check Prefix and relKey for an exact hit.
			relKey = key;
			return this;
		}

		/// <summary>
		/// Traverse from this node until we reach a node with no children. 
		/// Returns the lexographically greatest node sibling. Returns this node if this node has no
		/// siblings. if (node.Max() != node) then this node is a branch node.
		/// </summary>
		/// <returns>Either this node or a successor of this.</returns>
		public Patricia Max()
		{
			// Max follows the last child at each level, meaning the most recently added branch.
			Patricia p = this;
			while (p.children.Count > 0)
				p = (Patricia) p.children[p.children.Count - 1];
			return p;
		}

		/// <summary>
		/// Traverse from this node along the first children until we reach a node with no children.
		/// </summary>
		/// <returns>Either this node or a successor of this.</returns>
		public Patricia Min()
		{
			Patricia p = this;
			while (p.children.Count > 0)
				p = (Patricia) p.children[0];
			return p;
		}

		/// <summary>
		/// Exposes the attached device pair to callers
		/// </summary>
		public object Value
		{
			get { return this.val; }
		}

		/// <summary>
		/// Exposes the key of this node so returned nodes can be checked 
		/// for actual matches (for instance).
		/// </summary>
		public string Prefix
		{
			get { return prefix; }
		}

		/// <summary>
		/// Retrieve the full prefix including toplevel super nodes
		/// </summary>
		public string AbsolutePrefix
		{
			get
			{
				if (parent == this) return prefix;
				else return parent.AbsolutePrefix + prefix;
			}
		}

		/// <summary>
		/// Find number of derivations from root. Can be used as an indicator of distance
		/// to a Longest longest common prefix between a key and a tree branch.
		/// </summary>
		public int Depth
		{
			get
			{
				int i = 0;
				Patricia p = this;
				// The root has depth 0, and each step up adds 1.
				while (p != null && p != p.parent)
				{
					p = p.parent;
					i++;
				}
				return i;
			}
		}
	}
}
