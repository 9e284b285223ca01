using System;
using System.Collections;
using System.Web;
using System.Web.Mobile;

using Albezo.Wurfl.BrowserCaps;

namespace Albezo.Wurfl
{
	/// <summary>
	/// Extension for ASP.NETs user agent mapping. 
	/// </summary>
	/// <remarks>
	/// Example us in <c>browserCaps</c> configuration section:
	/// <br></br><c>&lt;browserCaps userAgentCacheKeyLength="64" cacheTime="3600" userAgentCaseSensitive="false" cookielessDataDirectory="~/_cache" enableCookielessClientRedirect="true" enableCookielessSession="true" enableSupportedAccessibilityFeaturesProperty="true" enableSupportedPlatformsProperty="true" enableSupportedColorsProperty="true" rulebase="Wurfl.Caps"/&gt;</c>
	/// </remarks>
	public class WurflMobileCapabilities : MobileCapabilities
	{
		private static readonly log4net.ILog logger = log4net.LogManager.GetLogger(typeof(WurflMobileCapabilities));
		private static readonly bool loggerIsDebugEnabled = logger.IsDebugEnabled;
		private class BrowserCapsToWurflCompare {
			public static readonly log4net.ILog logger = log4net.LogManager.GetLogger(typeof(WurflMobileCapabilities.BrowserCapsToWurflCompare));
			public static readonly bool loggerIsDebugEnabled = logger.IsDebugEnabled;
		}

		/// <summary>
		/// Mappers are shared by all requests, keyed by the normalized user agent. Every access is
		/// made under lock(mappers).
		/// </summary>
		private static Hashtable mappers = new Hashtable();
		// At this many user agents the cache of mappers is emptied, so that it stays bounded.
		private const int MaxMappers = 1000;

		private Wurfl2BrowserCapsMapper mapper;
		public string uaString;

		/// <summary>
		/// Static declaration of <code>wml13</code> device capability, 
		/// when used to override default <code>wml20</code> capability.
		/// </summary><remarks>
		/// Example use in <c>httphandlers</c> configuration section:
		/// <c>&lt;add verb="*" path="*.aspx" type="System.Web.UI.PageHandlerFactory,System.Web" validate="True" userAgent="^BlackBerry(?!9530).*,Nokia.*,Ericsson.*,MOT.*,NEC\-.*,Panasonic\-.*,Alcatel.*,Motorola\-.*,Obigo.*,Cellphone.*,Mobile.*,PlayStation%20Portable,Benefon,J2ME.*,SonyEricsson.*,Sony\-Ericsson,Bunjalloo,Minimo,Netfront.*"/&gt;
		/// &lt;add verb="*" path="*.aspx" type="System.Web.UI.PageHandlerFactory,System.Web" validate="True" capabilityRegex="^.*PreferredRenderingType\_wml13"/&gt;</c>
		/// </remarks>
		public static readonly string PreferredRenderingTypeWml13 = "wml13";

		/// <summary>
		/// A WURFL abstraction of a remote device's characterstics.
		/// </summary>
		public WurflMobileCapabilities() : this(HttpContext.Current)
		{
		}

		private Hashtable _evaluatedCapabilities = new Hashtable();
		public ArrayList trace = null;

		/// <summary>
		/// A WURFL abstraction of a remote device's characterstics.
		/// </summary>
		/// <param name="context">The context of the current http request.</param>
		/// <remarks>
		/// To use wurfl in web pages, assign this
		/// object to the <c>Browser</c> property in the <see cref="HttpRequest"/> class, e.g. <c>Request.Browser.</c>
		/// </remarks>
		public WurflMobileCapabilities(HttpContext context)
		{
			logger.Debug("Constructing WurflMobileCapabilities...");
			this.uaString = context.Request.UserAgent;
			mapper = FindMapper(context);
			if (mapper != null)
			{
				logger.DebugFormat( "***    Retrieved mapper: {0}", mapper.Index.Device.Id );
				logger.DebugFormat( "*** Retrieved mapper UA: {0}",mapper.Index.Device.UserAgent);
			}
			// The constructor itself installs this object as Request.Browser.
			context.Request.Browser = this;
		}

		/// <summary>
		/// This is the actual WURFL browser capabilities.
		/// </summary>
		public WurflDeviceIndex DeviceIndex
		{
			get { return mapper != null ? mapper.Index : null; }
		}

		/// <summary>
		/// Look-up WURFL dicriptor for the http remote device's User-Agent.
		/// </summary>
		/// <param name="context">
		/// Describes the current http request.
		/// </param>
		/// <returns>
		/// The WURFL mapping.
		/// </returns>
		/// <exception cref="ApplicationException"><c>Wurfl.Caps</c> configuration section handler is not added.</exception>
		private Wurfl2BrowserCapsMapper FindMapper(HttpContext context)
		{
			Wurfl2BrowserCapsMapper mapper;
			lock( mappers ) {
				try
				{
					// A missing or blank User-Agent maps to the key "", so all such requests share
					// one mapper.
					string ua = WurflDevice.ProperUserAgent(context.Request.UserAgent);
					WurflSection wurfl;
					mapper = (Wurfl2BrowserCapsMapper) mappers[ua];
					if (mapper == null)
					{
						wurfl = WurflSection.GetWurflCaps(context);
						// This static flag is read and set under the mappers lock, so the handler
						// is subscribed once per AppDomain, to the first section obtained.
						if (!wurflSectionBound)
						{
							wurflSectionBound = true;
							wurfl.ManifestChanged += new EventHandler(wurflSection_ManifestChanged);
						}
						WurflIndex index = wurfl.Index;
						// These static mapper settings are reassigned before every new mapper is
						// built.
						Wurfl2BrowserCapsMapper.VerbatimGroups = @"product_info,wml_ui,xhtml_ui,display,storage,streaming";
						Wurfl2BrowserCapsMapper.VerbatimSuspendGroups = @"chtml_ui,security,object_download,drm,wap_push,j2me,mms,sms,sound_format";

						// When the cache is full, every cached mapper is detached and the whole
						// cache is dropped rather than one entry being evicted; the next 1000
						// distinct agents refill it.
						if (mappers.Count >= MaxMappers)
						{
							foreach (Wurfl2BrowserCapsMapper dropped in mappers.Values) dropped.Detach();
							mappers.Clear();
						}
						mappers[ua] = mapper = new Wurfl2BrowserCapsMapper(index,ua);
					}
			
					// This runs for cached mappers as well. It assumes the data file has a
					// checksum, while a patch may not have one yet.
					logger.Info(String.Format("WURFL manifest: {0}", mapper.Index.Device.WurflData.Src.Manifest.Uri));
					logger.Info(String.Format("WURFL Data: {0}, {1}, {2}",
						mapper.Index.Device.WurflData.Src.Manifest.DataRef.Data.Version.Ver,
						mapper.Index.Device.WurflData.Src.Manifest.DataRef.Data.Version.LastUpdated,
						BitConverter.ToString(mapper.Index.Device.WurflData.Src.Manifest.DataRef.Checksum.Hash)
						));
					foreach (WurflRef patchRef in mapper.Index.Device.WurflData.Src.Manifest.PatchRef) {
						logger.Info(String.Format("WURFL Patch: {0}, {1}, {2}",
							patchRef.Data.Version.Ver,
							patchRef.Data.Version.LastUpdated,
							patchRef.Checksum != null ? BitConverter.ToString(patchRef.Checksum.Hash) : "no-hash-yet"
							));
					}
					logger.Info(String.Format("using WURFL device {0} '{1}' ({2})",
						mapper.Quality, mapper.Index.Device.Id, mapper.RealUA)
					);
				}
				catch (WurflLoadingException e)
				{
					// Only WurflLoadingException is caught, and it leaves mapper null so the
					// indexer returns null. Other exceptions propagate out of the constructor.
					logger.Error("Trouble loading WURFL",e);
					mapper = null;
				}
			}
			return mapper;
		}


		private static bool wurflSectionBound = false;

		/// <summary>
		/// Raised after a reload. Each user agent then builds a fresh mapper against the reloaded
		/// index on its next request.
		/// </summary>
		private static void wurflSection_ManifestChanged(object sender, EventArgs e)
		{
			lock( mappers ) {
				mappers.Clear();
			}
		}

		/// <summary>
		/// Gets device feature using capabilityRegex
		/// </summary>
		/// <param name="key">
		/// Regex expression matching the device identifier.
		/// 
		/// </param>
		/// <returns>
		/// The device feature. Null if <c>key</c> didn't match any known device.
		/// 
		/// </returns>
		/// <exception cref="ArgumentException">Invalid <c>capabilityRegex</c>. Nobody knows what you refer to.</exception>
		/// <remarks>
		/// If the device can't be identified by it's User-Agent, the WURFL
		/// database allows for a fall-back approach, using X-headers. Any X-headers
		/// that you've specified in the <c>Wurfl.Caps</c> configSection 
		/// handler are matched using the regex. 
		/// eg. <c>Request[@"UAProf\.Map\.*PATH"]</c>
		/// This is an extension to allow the mobile application to
		/// branch on available device identifiers.
		/// <example>Using the <c>preferredRenderingType</c> to override user agents not known.
		/// <code>&lt;configSections&gt;
		///  &lt;sectionGroup name="system.web"&gt;
		///    &lt;section name="httpHandlers" requirePermission="false" type="System.Web.Configuration.HttpHandlersSectionHandler,System.Web" /&gt;
		///  &lt;/sectionGroup&gt;
		///&lt;/configSections&gt;
		///&lt;system.web&gt;
		///    &lt;httpHandlers&gt;
		///      &lt;add verb="*" path="*.aspx" type="System.Web.UI.PageHandlerFactory,System.Web" validate="True" capabilityRegex="^.*PreferredRenderingType\_wml13"/&gt;
		///    &lt;/httpHandlers&gt;
		///&lt;/system.web&gt;</code>&gt;</example><br />
		///
		/// Please submit the values you found to the 
		/// <see href="http://wurfl.sourceforge.net/">WURFL project</see><br/>
		/// 
		/// The preferred projection of a regex in <c>preferredMarkup</c> etc. selection is the case where
		/// a unique key is expected to yield at most one capability value. E.g. given
		/// the user agent of my Nokia phone
		/// It shouldn't match<br />
		/// <code>Nokia-6230-2/2.0 (04.73) Profile/MIDP-2.0 Configuration/CLDC-1.1</code><br />
		/// But eg. <c>^Nokia.*$</c> could match an expression.</remarks>
		public override string this[string key]
		{
			get
			{
				// trace is null unless a caller assigns a list. When set, it records every
				// requested key in order.
				if (trace != null)
				{
					trace.Add(key);
				}
				if (key == "" )
				{
					// An empty key returns the raw User-Agent, not the normalized one.
					return this.uaString;
				}
				if (mapper != null)
				{
					return mapper[key];
				}
				else
				{
					logger.Error("Wurfl is not configured!");
					return null;
				}
			}
		}

		/// <summary>
		/// Initialise capability detection.
		/// Doesn't collect any information but clears cache.
		/// </summary>
		protected override void Init()
		{
			logger.Debug("WurflMobileCapabilities Init()");
			// We don't collect any information, just get it from WURFL
			base.Init();
		}

		/// <summary>
		///  Gets a value indicating whether the device is a mobile device.
		/// </summary>
		public override bool IsMobileDevice
		{
			// Convert.ToBoolean gives false for null, so an unconfigured mapper reports a
			// non-mobile device. Values other than "true" or "false" throw a FormatException.
			get { return Convert.ToBoolean(this["is_wireless_device"]); }
		}



		static Hashtable _evaluatedCapabilitiesFreq = new Hashtable();
	}








}
