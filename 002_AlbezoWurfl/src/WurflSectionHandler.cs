using System;
using System.Xml;
using System.Configuration;
using System.IO;
using System.Web;

namespace Albezo.Wurfl
{
	/// <summary>
	/// Implements IConfigurationSectionHandler which is the appropriate interface for a custom configuration section.
	/// This class allows the custom section to be read in a strongly typed way. This class is responsible for the
	/// reading and validation of the config file. If the configuration is not valid a ConfigurationException is thrown.
	/// 
	/// The configuration section that is read is 
	///  <WURFL manifest="WURFLFile"/>
	/// WURFLFile must exist and be accessible from the application. Furthermore, under Win2000 IIS5 and .Net 1.1 the web application
	/// should grant 'Modify' permission to ASPNET to it, if autoReload=true
	/// </summary>
	public class WurflSectionHandler : IConfigurationSectionHandler
	{
		/// <summary>
		/// This method is required by IConfigurationSectionHandler. It reads the configuration information.
		/// creates WurflSection instance, and returns it back to the caller. Caching is done automatically by the .Net Configuration Framework 
		/// Under .Net the ConfigurationSettings class  exposes a GetConfig method that will lookup the appropriate config sections for you. 
		/// ConfigurationSettings hierarchically resolves the configuration data by locating configuration sections as defined in machine.config 
		/// and .config files.In addition, the ConfigurationSettings caches all configuration sections which means that every GetConfig call for 
		/// the same section returns the exact same data.
		/// </summary>
		/// <param name="parent">Not Used</param>
		/// <param name="configContext">Not Used</param>
		/// <param name="section">The Configuration Section</param>
		/// <returns>WurflSection</returns>
		public object Create(object parent, object configContext, XmlNode section)
		{
			// Gets the mandatory manifest attribute, or raise ConfigurationException
			XmlAttribute xmlManifestAttribute = section.Attributes["manifest"];
			if (xmlManifestAttribute == null)
				throw new ConfigurationException("Missing mandatory attribute: manifest", section);
			// Relies on a current HTTP request, so this section can only be read while a request
			// is in progress, not at startup outside one.
			String appBasePath = HttpContext.Current.Request.PhysicalApplicationPath;

			// A rooted manifest path replaces the application base path; a relative one is
			// resolved against it.
			String wurflManifest = System.IO.Path.Combine(appBasePath, xmlManifestAttribute.Value);
			// Gets the optional wurflUrl attribute
			Uri wurflUpdateUrl = null;
			XmlAttribute xmlWurflUrlAttribute = section.Attributes["wurflUrl"];
			if (xmlWurflUrlAttribute!=null && xmlWurflUrlAttribute.Value != "") 
				wurflUpdateUrl = new Uri(xmlWurflUrlAttribute.Value);

			// Gets the optional autoreload attribute
			bool fAutoReload = true;
			XmlAttribute xmlAutoreloadAttribute = section.Attributes["autoReload"];
			if (xmlAutoreloadAttribute != null)
				fAutoReload = Convert.ToBoolean(xmlAutoreloadAttribute.Value);
			
			// Gets the optional appLogger attribute
			String appLogger = "Engine.Service"; // same as DeviceService
			XmlAttribute xmlAppLoggerAttribute = section.Attributes["appLogger"];
			if(xmlAppLoggerAttribute != null && xmlAppLoggerAttribute.Value != "") 
				appLogger = xmlAppLoggerAttribute.Value;
			
			// Only failures while building the section are rethrown as ConfigurationException tied
			// to this section node, with the original exception as inner.
			try
			{
				// Returns a WurflSection instance
				return new WurflSection(wurflManifest, wurflUpdateUrl, fAutoReload, appLogger);
			}
			catch (Exception exc)
			{
				// Treat any exception as a configuration exception
				throw new ConfigurationException(exc.Message, exc, section);
			}
		}

	}
}
