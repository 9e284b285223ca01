using System;
using System.Collections;
using System.Collections.Specialized;
using System.IO;
using System.Reflection;
using log4net;
using Albezo.Wurfl;

namespace Albezo.Wurfl.BrowserCaps
{
	/// <summary>
	/// Provides the mappings between the WURFL capabilities and ASP.NET browser ones.
	/// </summary>
	public class Wurfl2BrowserCapsMapper
	{
		private const String programVersion = "1.1";

		private static readonly ILog logger = LogManager.GetLogger(typeof(Wurfl2BrowserCapsMapper));
		#region fields and accessors
		// WURFL Unit that is returned when mapping a user agent.
		private String requestedAgent;
		private WurflLooseMatch wurflDevice;

		// These containers are physical tables associating ASP.NET caps names with their corresponding WURFL counterpart names
		// a semicolon-separated list of WURFL capabilities can be associated to a browser caps, to be tried one after the other.
		// That's convenient for multiple mappings of the same capability (eg: xhtmlmp_preferred_mime_type; preferred_markup) 
		// or only for "very recent" capabilities that may not be present in older devices (eg: resolution_height; columns; rows)
		private static NameValueCollection mappings = new NameValueCollection();
		private static ArrayList sortedKeysArray = new ArrayList();
		private static NameValueCollection missing = new NameValueCollection();
		private static String[] sortedKeys;
		private static bool firstUse = true;

		// For each browser caps capability, this array contains the WURFL capability (or the inheritance chain) that gave it a value
		private NameValueCollection values = new NameValueCollection();

		// Original value and inheritance chain
		private NameValueCollection deps = new NameValueCollection();

		// Internal mapping tracer, reset at the beginning of each map op, accumulates the capabilities which concur in each value
		private Hashtable trace = new Hashtable();

		// It IS possible to have replicated groups in WURFL!
		public static string VerbatimGroups = "pla_net_extensions";
		public static string VerbatimSuspendGroups = "";
		#endregion
		
		/// <summary>
		/// User agent of the matched WURFL device
		/// </summary>
		public String RealUA
		{
			get { return wurflDevice.Index.Device.UserAgent; }
		}

		public WurflDeviceIndex Index
		{
			get { return wurflDevice.Index;	}
		}

		public NameValueCollection BrowserCaps = new NameValueCollection();

		static Wurfl2BrowserCapsMapper()
		{	
			// Map hand generated capabilities

			// This is real niceness: behold!
			AddMapping("preferredImageMime", "preferredImageMime");
			AddMapping("preferredRenderingMime", "xhtmlmp_preferred_mime_type");
			AddMapping("preferredRenderingType", "preferred_markup");
			AddMapping("maximumRenderedPageSize", "max_deck_size");
			AddMapping("rendersBreaksAfterWmlAnchor", "break_list_of_links_with_br_element_recommended");
			AddMapping("rendersBreaksAfterWmlInput", "insert_br_element_after_widget_recommended");
			AddMapping("screenCharactersHeight", "rows");
			AddMapping("screenCharactersWidth", "columns");
			AddMapping("screenPixelsHeight", "resolution_height");
			AddMapping("screenPixelsWidth", "resolution_width");
			AddMapping("requiresUTF8ContentEncoding", "utf8_support");
			AddMapping("screenBitDepth", "colors");
			// more granular table adherence (FOR EACH TABLE from_device_III/ WORKS_WITH/ Some tables inside forms)
			// WIDTH SHOULD HAVE THE FULL QUANTITATIVE VALUE, NOT THE mostly BINARY ONE
			AddMapping("tables", "table_support;xhtml_table_support");
			AddMapping("canInitiateVoiceCall", "is_wireless_device");
			// IMPORT FROM WIRELESS TOOLKIT: is actually not a WTAI capability, as it depends on the actual gateway output:
			// the only way I work out whether or not the wtai is translated by the gateway is the prefix on my phone number
			AddMapping("requiresPhoneNumbersAsPlainText", "wml_make_phone_call_string");
			// IMPORT FROM WIRELESS TOOLKIT: same as preceding issue
			AddMapping("supportsWtai", "xhtml_make_phone_call_string");

			// Map the browser capabilities evaluated through the preferredRenderingType switch.
			// This way I bypass hand-coded logic in .Org-supplied code
			AddMapping("javascript", "");
			AddMapping("rendersBreakBeforeWmlSelectAndInput", "");
			AddMapping("requiresAbsolutePostbackUrl", "");
			AddMapping("supportsBold", "");
			AddMapping("supportsItalic", "");
			AddMapping("breaksOnInlineElements", "");
			AddMapping("requiresNewlineSuppression", "");
			AddMapping("supportsNoWrapStyle", "xhtml_nowrap_mode");
			AddMapping("requiresNoSoftkeyLabels", "");
			AddMapping("requiresXhtmlCssSuppression", "");
			AddMapping("usePOverDiv", "");
			AddMapping("supportsXmlDeclaration", "");
			AddMapping("requiresPragmaNoCacheHeader", "");
			AddMapping("supportsStyleElement", "preferred_markup");
			AddMapping("canCombineFormsInDeck", "");
			AddMapping("supportsCacheControlMetaTag", "");
			AddMapping("requiresUniquePathSuffix", "");

			// Map browser capabilities evaluated by examining other capabilities
			AddMapping("maximumSoftkeyLabelLength", "softkey_support");  // HM: Pocket IE >= 4.01 has no SOFTKEYS: abort!
			AddMapping("numberOfSoftkeys", "softkey_support");
			AddMapping("hasBackButton", "built_in_back_button_support");
			AddMapping("requiresOnEnterForwardForCheckboxLists", "");
			AddMapping("requiresUTF8ContentEncoding", "");
			AddMapping("requiresValueAttributeInInputTag", "");
			AddMapping("requiresUrlEncodedPostfieldValues", "");
			AddMapping("supportsBodyClassAttribute", "");
			AddMapping("supportsRedirectWithCookie", "");
			AddMapping("canRenderOneventAndPrevElementsTogether", "");
			AddMapping("supportsStylesInsideLinks", "");

			// New maps
			AddMapping("cookies", "cookies");
			AddMapping("requiresUniqueFilePathSuffix", "");
			AddMapping("supportsFontSize", "");
			AddMapping("beta", "");
			AddMapping("crawler", "");
			AddMapping("aol", "");
			AddMapping("win16", "");
			AddMapping("win32", "");
			AddMapping("frames", "");
			AddMapping("vbscript", "");
			AddMapping("javaapplets", "");
			AddMapping("activexcontrols", "");
			AddMapping("backgroundsounds", "");
			AddMapping("cdf", "");
			// ECMA Extensions
			AddMapping("gatewayMinorVersion", "");
			AddMapping("majorversion", "");
			AddMapping("minorversion", "");
			AddMapping("ecmascriptversion", "");
			AddMapping("msdomversion", "");
			AddMapping("w3cdomversion", "");
		 }
		
		/// <summary>
		/// Public accessor to mappings, presents a copy since we always empty the original
		/// when we start filling it with another device's attributes
		/// </summary>
		public static NameValueCollection Mappings
		{
			get
			{
				return new NameValueCollection(mappings);
			}
		}

		/// <summary>
		/// Mappa un device PHP di WURFL in un BrowserCaps table ASPNET
		/// </summary>
		public Wurfl2BrowserCapsMapper(WurflIndex wurflIndex, String userAgent)
		{
			// The mapping tables are static and shared, so the groups are scanned once, against
			// the generic device of the first index given; later indexes add no mappings. The
			// check-then-clear on firstUse is locked, so a concurrent first use waits for the scan.
			lock (mappings)
			if (firstUse)
			{
				// Groups are matched by exact Id after splitting on commas, so a space after a
				// comma keeps that group from matching; "*" takes every group not listed in
				// VerbatimSuspendGroups.
				ArrayList verbatimGroups = new ArrayList(VerbatimGroups.Split(','));
				ArrayList verbatimSuspendGroups = new ArrayList(VerbatimSuspendGroups.Split(','));
				firstUse = false;
				// Search through all groups whose name matches VerbatimGroups if present
				foreach(WurflGroup group in wurflIndex.GenericDevice.Device.Group)
					if (verbatimGroups.Contains(group.Id) ||
						VerbatimGroups == "*" && !verbatimSuspendGroups.Contains(group.Id))
					{
						// Search through all capabilities in the group if present
						foreach(WurflCapability capability in group.Capability)
						{
							// Skips names already mapped by hand, because NameValueCollection.Add
							// would append a second value under the same key instead of replacing
							// it.
							if (mappings[capability.Name] == null)
								AddMapping(capability.Name);
						}
					}
				// Snapshot of the insertion order, including capabilities added from the verbatim
				// groups; Dump writes keys in this order.
				sortedKeys = sortedKeysArray.ToArray(typeof(String)) as String[];

			}

			this.requestedAgent = userAgent;

			wurflDevice = wurflIndex.GetDeviceByUaLoose(userAgent);

			// Give me a callback when something is changed
			wurflDevice.Index.CapabilityChanged+=new WurflDeviceIndex.CapabilityChangedDelegate(Index_CapabilityChanged);

			// And only do this once
			MappCapabilities();
		}

		/// <summary>
		/// Stops the remapping on capability changes, so that a mapper dropped from a cache is not
		/// kept by its device.
		/// </summary>
		public void Detach()
		{
			wurflDevice.Index.CapabilityChanged-=new WurflDeviceIndex.CapabilityChangedDelegate(Index_CapabilityChanged);
		}

		// Remap all capabilities when a capability of the device changes
		private void Index_CapabilityChanged(WurflDeviceIndex deviceIndex, WurflCapability newCapability)
		{
			MappCapabilities();
		}

		private static void AddMapping(String name)
		{
			AddMapping(name, name);
		}

		private static void AddMapping(String browserCapsName, String wurflNames)
		{
			mappings.Add(browserCapsName, wurflNames);
			sortedKeysArray.Add(browserCapsName);
		}

		private void MappCapabilities()
		{
			values.Clear();
			deps.Clear();

			// Values are rebuilt from scratch, so a key repeated in mappings
			// (requiresUTF8ContentEncoding is added twice) is looked up once with its comma-joined
			// capability names.
			foreach (String name in mappings.Keys)
			{
				// trace collects only the capabilities read through device() for this one name, so
				// each deps entry lists exactly the inputs behind that value.
				trace.Clear();
				String maybe = GetCapabilityValue(name, mappings[name]);
				values.Add(name, maybe);
				String fullNameValue = "";
				foreach(WurflCapability cap in trace.Values)
					if (cap != null)
						fullNameValue+="  +  "+cap.Device.WurflData.Src.Src+":"+cap.Device.Id+"."+cap.Name+"="+cap.Value;
				// Empty when the value came from a fixed constant in the switch, because nothing
				// was read through device().
				deps[name] = fullNameValue;
			}
		}

		/// <summary>
		/// Go up all of the inheriting devices until you find the specific patched info, saving every WURLF device Id
		/// you find patches in the meantime
		/// </summary>
		public String GetInheritance()
		{
			String devChain = "";
			// Last useful record: Fallback is set to generic at top level
			for(WurflDeviceIndex i= this.wurflDevice.Index; 
				i != null && !object.ReferenceEquals(i, i.Fallback) ; 
				i = i.Fallback)
			{
				devChain += "  +  "+i.Device.WurflData.Src.Src+":"+i.Device.Id;

				// Patches applied to this device follow it
				foreach (WurflDevice patching in i.PatchedBy)
					devChain += " / "+patching.WurflData.Src.Src+":"+patching.Id;
			}
			return devChain;

		}		
	
		public String GetDeps(String name)
		{
			return deps[name];
		}

		private WurflCapability device(String name)
		{
			// Every lookup made through this helper is recorded in trace, including ones that
			// return null.
			WurflCapability val =  wurflDevice.Index[name];
			trace[name] = val;
			return val;
		}

		private bool IsUndefinedPlaNetExtension(WurflCapability cap)
		{
			// A capability defined only on the generic device with the value "undefined" counts as
			// absent, so the computed rules below still apply.
			return cap.Value == "undefined" && cap.Device.Id=="generic";
		}

		// Single value fetcher.
		// Since we trial & error, we better use the index object
		private String GetCapabilityValue(String capability, String wurflCapability)
		{
			bool defined;
			// A capability of the same name as the browser caps key takes precedence over every
			// computed rule in the switch.
			WurflCapability cap = wurflDevice.Index[capability];
			if (cap != null && !IsUndefinedPlaNetExtension(cap))
			{
				defined = true;
			} else {
				defined = false;
			}

			if (defined) {
				return device(capability).Value;
			}

			switch (capability)				
			{
				case "preferredRenderingType":
					// Markup names here carry an "html_" prefix, and any name not listed,
					// including unknown ones, falls through to "wml11".
					cap =  device("preferred_markup");
					if (cap.Value=="html_wi_oma_xhtmlmp_1_0" ||
						cap.Value=="html_web_4_0" ||
						cap.Value=="html_web_3_2" ||
						cap.Value=="html_xhtml_1_1_strict"||
						cap.Value=="html_xhtml_1_1_transitional")
					{
						defined = true;
					} else {
						defined = false;
					}
					if (defined) {
						return "xhtml-mp";
					} else if (cap.Value=="html_wi_w3_xhtmlbasic")
					{
						return "xhtml-basic";
					} else if (cap.Value=="wml_1_3")
					{
						// Is WML 1.3 different from WML 1.2 in practice?
						return "wml12";
					} else if (cap.Value=="wml_1_2")
					{
						return "wml12";
					} else {
						return "wml11";
					}
				case "preferredRenderingMime":
					cap = device("preferred_markup");
					// Throws a NullReferenceException if the device has no preferred_markup
					// capability; the same holds in "tables" and Class.
					if (cap.Value.StartsWith("wml")){
						return "text/vnd.wap.wml";
					} else {
						return device("xhtmlmp_preferred_mime_type").Value;
					}
				case "preferredImageMime":
					if (device("jpg").Value=="true"){
						return "image/jpeg";
					} else if (device("gif").Value=="true"){
						return "image/gif";
					} else {
						return "image/vnd.wap.wbmp"; //=> wbmp
					}
				case "tables":
					cap = device("preferred_markup");
					if (cap.Value.StartsWith("wml")){
						return device("table_support").Value;
					} else {
						return device("xhtml_table_support").Value;
					}
				case "screenBitDepth":
					// The colour count is turned into bits: 256 colours gives log2(257), truncated
					// to 8; 2 colours gives 1; 65536 gives 16. A value that is not numeric throws
					// a FormatException.
					cap = device(wurflCapability);
					int cols = (int)(Math.Log(Convert.ToDouble(cap.Value)+1)/Math.Log(2));
					return cols.ToString();
				case "rendersBreaksAfterWmlAnchor":
					cap = device("break_list_of_links_with_br_element_recommended");
					return Boolenize(cap).ToString();
				case "canInitiateVoiceCall":
					cap =  device("is_wireless_device");
					return Boolenize(cap).ToString();
				case "requiresPhoneNumbersAsPlainText":
					cap = device("wml_make_phone_call_string");
					if (Stringalize(cap).StartsWith("wtai://wp/mc;")) {
						return "false";
					} else {
						return "true";
					} 
				case "supportsWtai":
					cap = device("xhtml_make_phone_call_string");
					if (Stringalize(cap).StartsWith("wtai://wp/mc;")) {
						return "true";
					} else {
						return "false";
					}
				case "maximumSoftkeyLabelLength":
					// Bouncy MSIE 4.01 exception
					cap =  device("softkey_support");
					// Fixed values stand in for the real label length and key count: 5 characters
					// and 2 keys when softkeys are supported, 0 otherwise.
					if (Boolenize(cap)) {
						return "5";
					} else {
						return "0";
					}
				case "numberOfSoftkeys":
					// Bouncy MSIE 4.01 exception
					cap =  device("softkey_support");
					if (Boolenize(cap)) {
						return "2";
					} else {
						return "0";
					}
				case "javascript":
				case "rendersBreakBeforeWmlSelectAndInput":
				case "requiresAbsolutePostbackUrl":
				case "breaksOnInlineElements":
				case "requiresNoSoftkeyLabels":
				case "requiresXhtmlCssSuppression":
				case "usePOverDiv":
				case "requiresPragmaNoCacheHeader":
				case "canCombineFormsInDeck":
				case "requiresUniquePathSuffix":
				case "requiresOnEnterForwardForCheckboxLists":
				case "requiresUTF8ContentEncoding":
				case "requiresValueAttributeInInputTag":
				case "requiresUrlEncodedPostfieldValues": 
				case "supportsStylesInsideLinks":				
				// New extensions
				case "requiresUniqueFilePathSuffix":
				case "beta":
				case "crawler":
				case "aol":
				case "win16":
				case "win32":
				case "frames":
				case "vbscript":
				case "javaapplets":
				case "activexcontrols":
				case "backgroundsounds":
				case "cdf":
					return "false";
				case "cookies":
					cap = device("cookies");
					// Cookies are assumed supported unless the capability says "false" in any
					// letter case; a missing capability also gives "true".
					if (cap != null)
						defined = !cap.Value.ToLower().Equals("false");
					else
						defined = true;
					if (!defined) {
						return "false";
					} else {
						return "true";
					}
				case "supportsBold":
				case "supportsItalic":
				case "requiresNewlineSuppression":
				case "supportsXmlDeclaration":
				case "supportsStyleElement":
				case "supportsCacheControlMetaTag":
				case "supportsBodyClassAttribute":
				case "supportsRedirectWithCookie":
				case "canRenderOneventAndPrevElementsTogether":
				case "supportsFontSize":
					return "true";
				case "gatewayMinorVersion":
				case "majorversion":
				case "minorversion":
					return "0";
				case "ecmascriptversion":
				case "msdomversion":
				case "w3cdomversion":
					return "0.0";
				case "isMobileDevice":
					return GetCapabilityFromDeviceIndex("is_wireless_device");				
				default:
					// Used for names copied from the verbatim groups and for simple one-to-one
					// mappings; a semicolon list reaching this point is looked up as one whole
					// name and will throw.
					return GetCapabilityFromDeviceIndex(wurflCapability);				
			}
		}

		private String GetCapabilityFromDeviceIndex(String wurflCapability)
		{
			WurflCapability cap = device(wurflCapability);
			if (cap == null) 
				throw new ApplicationException("Undefined hardcoded WURFL capability '" +wurflCapability+"'");
			return cap.Value;
		}

		public String this[String key]
		{
			get
			{
				String val = values[key];
				if (val==null)
				{
					// Falls back to a raw device capability for keys not in the mapping table;
					// keys found nowhere are remembered in missing and returned as null.
					WurflCapability cap = wurflDevice.Index[key];
					if (cap!=null)
					{
						val = cap.Value;
					}
					if (val == null)
					{
						logger.Debug("Undefined "+key+" -> '"+val+"'");
						if (missing[key]==null)
						{
							missing[key]="";
						}
					} else {
						logger.Debug("Wurfl "+key+" -> '"+val+"'");
					}
				} else {
					logger.Debug("Mapper "+key+" -> '"+val+"'");
				}
				return val;
			}
		}

		internal String[] MissingMappings
		{
			get
			{
				return missing.AllKeys;
			}
		}

		private String Stringalize(WurflCapability cap)
		{
			return cap != null ? cap.Value : "";
		}

		private bool Boolenize(WurflCapability cap)
		{
			return cap != null ? Boolenize(cap.Value) : false;
		}

		private bool Boolenize(String val)
		{
			// Only "true" in any letter case or "1" counts as true; "yes" and null count as false.
			return val!= null && (val.ToLower()=="true" || val == "1");
		}

		private String[] SortedKeys
		{
			get
			{
				return sortedKeys;
			}
		}

		public String Class
		{
			get {
				String markup = wurflDevice.Index["preferred_markup"].Value;
				// Only "wml_", "xhtml_wi_imode" and "html_" prefixes are recognised; any other
				// markup gives "unknown".
				if (markup.StartsWith("wml_")) return "wml";
				else if (markup.StartsWith("xhtml_wi_imode")) return "imode";
				else if (markup.StartsWith("html_")) return "xhtml";
				else return "unknown";
			}
		}

		public WurflLooseMatch.MatchQuality Quality
		{
			get { return wurflDevice.Quality; }
		}

		/// <summary>
		/// The basic value I need by now.
		/// </summary>
		public void AddBrowserCaps(String key, String val)
		{
			// Null is stored as an empty string so Dump can tell a key set to empty on this device
			// from one never set, which it prints as "~~~~".
			if (val==null) val = "";
			if (this.BrowserCaps[key]!=null)
				logger.Debug("AddBrowserCaps "+key+" = "+val);
			this.BrowserCaps[key]=val;
			// allCaps gathers keys across every mapper instance, so the excel dump lists the union
			// of keys and marks those this device lacks.
			allCaps[key]=val;
		}

		static public NameValueCollection allCaps = new NameValueCollection();

		static public void DumpPrefix(TextWriter sw_gbc, bool excel, WurflIndex index)
		{
			sw_gbc.WriteLine("<?xml version=\"1.0\" encoding=\"utf-8\" ?>");
			// This is cool but stupid
			Assembly assembly = Assembly.GetEntryAssembly();
			string processedWith = "unknown";
			if (assembly != null)
				processedWith = assembly.GetName().Name;
			sw_gbc.WriteLine("<!-- Content generated with {0} version={1} -->",
			processedWith, programVersion);
			sw_gbc.WriteLine("<browserCaps>");
			sw_gbc.WriteLine(excel ? "\t<filter source='WURFL' lastUpdated='{0}'>" : "\t<filter>", index.Wurfl.Version.LastUpdated);
		   }
	static public void DumpPostfix(TextWriter sw_gbc)
	{
		sw_gbc.WriteLine("\t</filter>");
		sw_gbc.WriteLine("</browserCaps>");
		// Closes the writer, so no case may be written after the postfix.
		sw_gbc.Close();
	}
			
		public void Dump(TextWriter sw_gbc, String browserCapsUA, String wurflUA, bool excel)
		{
			String outputFmt = excel ? "\t\t\t<{0}>{1}</{0}> <!-- {2} -->" : "\t\t\t{0} = \"{1}\" <!-- {2} -->";
			sw_gbc.WriteLine("\t\t<case match=\"{0}\">", browserCapsUA);
			if (excel)
			{
				sw_gbc.WriteLine("<mapper>");
				// The fourth argument is not used by outputFmt, which consumes only {0} to {2}.
				sw_gbc.WriteLine(outputFmt, "matchQuality",Quality, "", "mapper");
				sw_gbc.WriteLine(outputFmt, "requestedUserAgentSubstring", wurflUA.Split('/')[0], "", "mapper");
				sw_gbc.WriteLine(outputFmt, "wurflFileUserAgentSubstring", RealUA.Split('/')[0], "", "mapper");
			}
			sw_gbc.WriteLine(outputFmt,"requestedUserAgent", wurflUA, "", "mapper");
			// Double hyphens are replaced because "--" may not appear inside an XML comment.
			sw_gbc.WriteLine(outputFmt,"wurfFilelUserAgent", RealUA, GetInheritance().Replace("--","-_"), "mapper");
			sw_gbc.WriteLine(outputFmt,"class", Class, "", "mapper");
			if (excel)
			{
				sw_gbc.WriteLine("</mapper>");
			}
			if (excel)
			{
			  sw_gbc.WriteLine("<wurfl>");
			}
			foreach (String key in SortedKeys)
			{
				String wGroup="mapper";
				try {
					// Any failure while reading the capability group is swallowed, and the row is
					// then labelled with the "mapper" group.
					WurflCapability cap = wurflDevice.Index[key];
					if (cap!=null)
						   wGroup = cap.Group.Id;
				} catch (Exception) {
				}
				// GetDeps returns null for a key absent from deps, which would throw here; every
				// key comes from mappings, so MappCapabilities has filled it.
				sw_gbc.WriteLine(outputFmt, key, this[key], GetDeps(key).Replace("--","-_"), wGroup);
			}
			if (excel)
			{
				sw_gbc.WriteLine("</wurfl>");
			}
			if (excel)
			{
				sw_gbc.WriteLine("<browserCaps>");
				ArrayList sortedKeysFull = new ArrayList(allCaps.Keys);
				sortedKeysFull.Sort();
				foreach(String key in sortedKeysFull)
				{
					String val = BrowserCaps[key];
					sw_gbc.WriteLine( "\t\t\t<{0}>{1}</{0}>", key, val!=null ? val : "~~~~");
				}
				sw_gbc.WriteLine("</browserCaps>");
			}
			sw_gbc.WriteLine("\t\t</case>");
		}

	}
}
