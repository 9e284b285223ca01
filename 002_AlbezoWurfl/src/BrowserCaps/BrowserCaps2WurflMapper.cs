/*
 * Compares a browser-capabilities device record with a WURFL device and sorts each translated
 * value by whether it matches. Map runs a fixed, ordered list of PropertyMapping objects against
 * one record. Each mapping skips records that lack its source property; otherwise its DoMap
 * converts the value to a WURFL capability name and value and calls UpdateValue. UpdateValue files
 * the value into the mapper's shared change collection when it differs from the device's current
 * value, and into the ok collection when it matches. An unrecognised source value throws
 * ArgumentException, which ends the whole Map pass.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using log4net;

namespace Albezo.Wurfl.BrowserCaps
{
	public class BrowserCaps2WurflMapper
	{		
		static readonly ILog logger = LogManager.GetLogger(typeof(BrowserCaps2WurflMapper));
		
		/// <summary>
		/// Base class of every mapping. It holds the source property name. Map acts as the guard in
		/// front of the subclass-specific DoMap.
		/// </summary>
		public abstract class PropertyMapping
		{
			static readonly ILog logger = LogManager.GetLogger(typeof(PropertyMapping));

			private string bcProp;

			public string BcProp
			{
				get { return bcProp; }
			}

			protected PropertyMapping(string bcProp)
			{
				this.bcProp = bcProp;
			}

			protected abstract void DoMap(SimpleBrowserCapsReader.Device bcDevice, BrowserCaps2WurflMapper mapper);

			// we need to know sth. at construction time, so we allow parametrization
			public void UpdateValue(BrowserCaps2WurflMapper mapper, string wurflName, string wurflVal)
			{
				// An unknown capability name is logged and thrown as ArgumentException. This
				// checks the WURFL capability names in the mapping table against the device's
				// definitions.
				WurflCapability prop = mapper.Device[wurflName];
				
				if (prop == null)
				{
					string message = String.Format("Capability '{0}' is not defined!", wurflName);
					logger.Error(message);
					throw new ArgumentException(message);
				}

				// The comparison ignores case, so "True" against a stored "true" counts as ok. A
				// later write for the same name replaces the earlier value in that collection.
				if (prop.Value.ToLower() != wurflVal.ToLower())
				{
					logger.Debug(String.Format("UpdateValue {0}.{1}={2}", mapper.Device.Device.Id, wurflName, wurflVal));
					mapper.change[wurflName] = wurflVal ;
				}
				else
				{
					logger.Debug(String.Format("    OkValue {0}.{1}={2}", mapper.Device.Device.Id, wurflName, wurflVal));
					mapper.ok[wurflName] = wurflVal ;
				}
			}
			
			public void Map(SimpleBrowserCapsReader.Device bcDevice, BrowserCaps2WurflMapper mapper)
			{
				// A missing source property only logs a warning, so that property ends up in
				// neither ok nor change.
				if (bcDevice.props[bcProp] == null)
				{
					logger.Warn(String.Format("Device '{0}' does not have '{1}' defined", bcDevice.Match, bcProp));
					return;
				}
				DoMap(bcDevice, mapper);
			}

			/// <summary>
			/// Always throws. Callers still put a return after it, because the compiler cannot see
			/// that and would otherwise report an unassigned local.
			/// </summary>
			protected void Fail(string fmt, params object[] args)
			{
				throw new ArgumentException(String.Format(fmt, args));
			}
		}

		public class OneToOneMapping: PropertyMapping
		{
			string wurflProp;
			public OneToOneMapping(string bcProp, string wurflProp): base(bcProp)
			{
				this.wurflProp = wurflProp;
			}
			
			protected override void DoMap(SimpleBrowserCapsReader.Device bcDevice, BrowserCaps2WurflMapper mapper)
			{
				UpdateValue(mapper, wurflProp, bcDevice.props[BcProp]);
			}
		}

		internal class TablesMapping: PropertyMapping
		{
			public TablesMapping(string bcProp): base(bcProp)
			{}
			
			protected override void DoMap(SimpleBrowserCapsReader.Device bcDevice, BrowserCaps2WurflMapper mapper)
			{
				// The rendering type decides which table capability receives the tables value. WML
				// types feed table_support and XHTML types feed xhtml_table_support. Any other
				// value, including a missing one, writes nothing.
				string renderingType = bcDevice.props["preferredRenderingType"];
				switch(renderingType)
				{case "wml11": case "wml12": case "wml13":
					UpdateValue(mapper, "table_support", bcDevice.props[BcProp]);
					break;
				case "xhtml-basic": case "xhtml-mp":
					UpdateValue(mapper, "xhtml_table_support", bcDevice.props[BcProp]);
					break;
				default:
					break;
				}
			}
		}
		
		internal class ScreenBitDepthMapping: PropertyMapping
		{
			public ScreenBitDepthMapping(string bcProp): base(bcProp)
			{}

			protected override void DoMap(SimpleBrowserCapsReader.Device bcDevice, BrowserCaps2WurflMapper mapper)
			{
				string val;
				string bitDepth = bcDevice.props[BcProp]; 
				// Converts bit depth to a colour count of 2 to the power n. For example, "8" gives
				// 256 and "24" gives 16777216. Depths not listed, such as "3", throw.
				switch(bitDepth)
				{
				case "1": val = "2"; break;
				case "2": val = "4"; break;
				case "4": val = "16"; break;
				case "8": val = "256"; break;
				case "12": val = "4096"; break;
				case "16": val = "65536"; break;
				case "18": val = "262144"; break;
				case "24": val = "16777216"; break;
				default:
					Fail("Unexpected bitDepth {0}", bitDepth);
					return;
				}
				UpdateValue(mapper, "colors", val);
			}
		}

		internal class PreferredImageMimeMapping: PropertyMapping
		{
			public PreferredImageMimeMapping(string bcProp): base(bcProp)
			{}

			protected override void DoMap(SimpleBrowserCapsReader.Device bcDevice, BrowserCaps2WurflMapper mapper)
			{
				string img_mime = bcDevice.props[BcProp];
				string wurfl_prop;
				// Only the flag for the matching image format is set to "true"; the other format
				// flags are left untouched.
				switch(img_mime)
				{
					case "image/bmp": wurfl_prop = "bmp"; break;
					case "image/gif": wurfl_prop = "gif"; break;
					case "image/jpeg": wurfl_prop = "jpg"; break;
					case "image/vnd.wap.wbmp": wurfl_prop = "wbmp"; break;
					default:
						Fail("Unexpected imageMime {0}", img_mime);
						return;
				}
				UpdateValue(mapper, wurfl_prop, "true");
			}
		}

		internal class PreferredRenderingTypeMapping: PropertyMapping
		{
			public PreferredRenderingTypeMapping(string bcProp): base(bcProp)
			{}

			protected override void DoMap(SimpleBrowserCapsReader.Device bcDevice, BrowserCaps2WurflMapper mapper)
			{
				string renderingType = bcDevice.props[BcProp];
				string wurfl_prop;
				// The chosen markup capability name serves twice: it is set to "true", and it
				// becomes the value of preferred_markup. For example, "xhtml-mp" sets
				// html_wi_oma_xhtmlmp_1_0 to "true" and preferred_markup to
				// "html_wi_oma_xhtmlmp_1_0". Note that "wml20" maps to that same name.
				switch(renderingType)
				{
				case "wml11":
					wurfl_prop = "wml_1_1";
					break; 
				case "wml12":
					wurfl_prop = "wml_1_2";
					break;
				case "wml13":
					wurfl_prop = "wml_1_3";
					break;
				case "wml20":
					wurfl_prop = "html_wi_oma_xhtmlmp_1_0";
					break;
				case "xhtml-basic":
					wurfl_prop = "html_wi_w3_xhtmlbasic";
					break;
				case "xhtml-mp":
					wurfl_prop = "html_wi_oma_xhtmlmp_1_0";
					break;
				case "chtml10": case "html32":
					Fail("Unhandled renderingType {0}", renderingType);
					return;
				default:
					Fail("Unexpected renderingType {0}", renderingType);
					return;
				}
				
				UpdateValue(mapper, wurfl_prop, "true");
				UpdateValue(mapper, "preferred_markup", wurfl_prop);
			}
		}

		internal class PreferredRenderingMimeMapping: PropertyMapping
		{
			public PreferredRenderingMimeMapping(string bcProp): base(bcProp)
			{}

			protected override void DoMap(SimpleBrowserCapsReader.Device bcDevice, BrowserCaps2WurflMapper mapper)
			{
				string prefRendMime = bcDevice.props[BcProp];
				string prefRendType = bcDevice.props["preferredRenderingType"];
				
				// The mime type is written only for XHTML-family rendering types; WML types leave
				// it alone. The guard in Map checks only preferredRenderingMime, so a missing
				// preferredRenderingType falls to default and throws.
				switch(prefRendType)
				{
					case "wml11": break;
					case "wml12": break;
					case "wml13": break;
					case "wml20":
					case "xhtml-basic":
					case "xhtml-mp":
						UpdateValue(mapper, "xhtmlmp_preferred_mime_type", prefRendMime);
						break;
					case "chtml10": case "html32":
						Fail("Unhandled renderingType {0}", prefRendType);
						break;
					default:
						Fail("Unexpected renderingType {0}", prefRendType);
						break;
				}
			}
		}
		
		/// <summary>
		/// The mappings run in this order and are shared by every mapper. Because Fail throws, a
		/// bad value stops the mappings after it, while results already filed in ok and change
		/// remain.
		/// </summary>
		static ArrayList mappings = new ArrayList( 
			new PropertyMapping[]
			{
				new TablesMapping("tables"),
				new ScreenBitDepthMapping("screenBitDepth"),
				new PreferredImageMimeMapping("preferredImageMime"),
				new PreferredRenderingTypeMapping("preferredRenderingType"),
				new PreferredRenderingMimeMapping("preferredRenderingMime"),
				new OneToOneMapping("screenCharactersHeight", "rows"),
				new OneToOneMapping("screenCharactersWidth", "columns"),
				new OneToOneMapping("screenPixelsHeight", "resolution_height"),
				new OneToOneMapping("screenPixelsWidth", "resolution_width"),
				new OneToOneMapping("maximumRenderedPageSize", "max_deck_size"),
				new OneToOneMapping("mobileDeviceManufacturer", "brand_name"),
				new OneToOneMapping("mobileDeviceModel", "model_name"),
				new OneToOneMapping("maximumHrefLength", "max_url_length_in_requests")
			}
		);
		
		private WurflDeviceIndex device;
		public WurflDeviceIndex Device
		{
			get { return device; }
		}

		/// <summary>
		/// Filled by UpdateValue across every Map call. Nothing in this class clears ok or change.
		/// </summary>
		private NameValueCollection ok = new NameValueCollection();
		public NameValueCollection OK
		{
			get { return ok; }
		}

		private NameValueCollection change = new NameValueCollection();
		public NameValueCollection Change
		{
			get { return change; }
		}


		/// <summary>
		/// Returns a pending change before a matching value, or null when the capability was never
		/// mapped.
		/// </summary>
		public string this[string name]
		{
			get
			{
				string value = change[name] ;
				if (value == null) value = ok[name] ;
				return value;
			}
		}

		public BrowserCaps2WurflMapper(WurflDeviceIndex device)
		{
			this.device = device ;
		}

		public void Map(SimpleBrowserCapsReader.Device bcDevice)
		{
			foreach(PropertyMapping propertyMapping in mappings)
			{
				propertyMapping.Map(bcDevice, this);
			}
		}
	}
}
