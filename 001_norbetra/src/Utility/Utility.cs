/*
 * Supplies the shared lists, formatting and logging that the test pages use to compare WURFL
 * lookups. The capability names come from the Capabilities enum, and the device list puts a
 * "current device" entry at index 0 that pages read as "use the requesting browser". formatLog
 * builds one timing line per lookup. Log keeps one shared, growing text log per string key; the
 * pages use an Implementation name as that key, so each library has its own log across all
 * requests. The log text lives in static state for the life of the application domain.
 */
using System;
using System.Linq;
using System.Collections;
using System.Runtime.CompilerServices;

namespace Utility
{
    public class wurfl
    {
        /// <summary>
        /// Returns the enum member names in declaration order as a new array on each call; the
        /// pages use these names as dropdown values and pass the selected one as the capability
        /// name to each library.
        /// </summary>
        public static string[] capabilities
        {
            get
            {
                return Enum.GetNames(typeof(Capabilities));
            }
        }

        /// <summary>
        /// Index 0 must stay the "current device" entry, because every page compares the selected
        /// text with devices[0] to choose the request's own user agent; the other entries are
        /// passed to the libraries as user-agent strings.
        /// </summary>
        private static string[] mc_devices = {"current device", 

// * Safari Mobile (iPhone Simulator)
"Mozilla/5.0 (iPhone;",

// * Nokia N92-2 from WURFL (2008)
"NokiaN92-2",

// * Samsung SGH-i900 from WURFL (2008)
 "SAMSUNG-SGH-i900/1.0",
 
// * Nokia 6600 from WURFL (2008)
"Nokia6600"
            };

        /// <summary>
        /// Values from both Albezo.Wurfl and WurflApi from http://www.wurfl.net/.
        /// </summary>
        public enum Capabilities
        {
            mobile_browser,
            xhtml_support_level,
            xhtml_honors_bgcolor,
            xhtml_supports_forms_in_table,
            xhtml_support_wml2_namespace,
            xhtml_autoexpand_select,
            xhtml_select_as_dropdown,
            xhtml_select_as_radiobutton,
            xhtml_select_as_popup,
            xhtml_display_accesskey,
            xhtml_supports_invisible_text,            
            xhtml_supports_inline_input,
            xhtml_supports_monospace_font,
            xhtml_supports_table_for_layout,
            xhtml_supports_css_cell_table_coloring,
            xhtml_format_as_css_property,
            xhtml_format_as_attribute,
            xhtml_nowrap_mode,
            xhtml_marquee_as_css_property,
            xhtml_readable_background_color1,
            xhtml_readable_background_color2,
            xhtml_allows_disabled_form_elements,
            xhtml_document_title_support,
            xhtml_preferred_charset,
            opwv_xhtml_extensions_support,
            xhtml_make_phone_call_string,
            xhtmlmp_preferred_mime_type,
            xhtml_table_support,
            xhtml_supports_file_upload,
            xhtml_send_sms_string,
            xhtml_send_mms_string,
            xhtml_file_upload,
            xhtml_support_iframe,
            cookie_support,
            accept_third_party_cookie,
            css_supports_width_as_percentage,
            ajax_support_javascript,
            ajax_support_getelementbyid,
            ajax_xhr_type,
            ajax_support_inner_html,
            ajax_manipulate_dom,
            ajax_manipulate_css,
            ajax_support_events,
            ajax_support_event_listener,
            resolution_width,
            resolution_height,
            columns,
            rows,
            max_image_width,
            max_image_height,
        }

        /// <summary>
        /// Devices supplied for evaluation.
        /// </summary>
        public static string[] devices
        {
            get
            {
                // Returns the array itself, not a copy, so a caller that writes into it changes
                // the list for every page.
                return mc_devices;
            }
        }

        /// <summary>
        /// Keeps only the user agent's text before its first space, so 12.5, "NokiaN92-2" and
        /// "columns: 11" give "12.5 ms - NokiaN92-2.columns: 11", and the "current device" entry is
        /// logged as "current"; a null user agent throws.
        /// </summary>
        public static string formatLog(double vi_ellapsed, string vs_userAgent, string vs_capability) 
        {
            return vi_ellapsed + " ms - " + vs_userAgent.Split(' ')[0] + "." + vs_capability;
        }

        /// <summary>
        /// Each member's ToString() result is the key a page passes to Log.logItem, which gives one
        /// log per implementation.
        /// </summary>
        public enum Implementation
        { 
            RED_CIRCLE, MARGE, WURFL_API
        }                
    }

    public class Log
    {
        /// <summary>
        /// This returns one shared Log per key and creates it on first use. The Hashtable is static
        /// and synchronised, and entries are never removed.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static Log logItem(string vs_key) 
        {
            // On a static method, Synchronized locks on the type, so two callers cannot both miss
            // the key and both add a Log for it.
            if (mc_logItems.ContainsKey(vs_key))
            {
                return mc_logItems[vs_key] as Log;
            }
            else {
                mc_logItems.Add(vs_key, new Log());
                return mc_logItems[vs_key] as Log;
            }                
        }

        public enum AppendPosition
        { 
            START, END
        }

        /// <summary>
        /// Maps each key string to its Log; entries stay until the application domain ends.
        /// </summary>
        private static Hashtable mc_logItems = new Hashtable();

        private string ms_log = string.Empty;

        public string logString
        {
            get { return ms_log; }
        }
      
        /// <summary>
        /// START is the default, so the newest entry appears at the top of the log.
        /// </summary>
        private AppendPosition mi_appendPosition = AppendPosition.START;

        public AppendPosition appendPosition
        {
            get { return mi_appendPosition; }
            set { mi_appendPosition = value; }
        }
       
        private bool b_appendDateTime = false;

        /// <summary>
        /// Synchronized locks on this instance, because a single Log is shared by every request for
        /// its key.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void appendLog(string vs_msg)
        {
            string s_dateTimeIfEnabled = string.Empty;

            if (b_appendDateTime) {
                s_dateTimeIfEnabled = DateTime.Now + System.Environment.NewLine;
            }

            // Any value other than END prepends; starting from "A" plus two newlines, appending
            // "B" gives "B", two newlines, then "A" and its two newlines, while END adds only "B"
            // and one newline at the end.
            switch (mi_appendPosition)
            {
                case AppendPosition.END:
                    ms_log += s_dateTimeIfEnabled + vs_msg + System.Environment.NewLine;
                    break;
                default:
                    ms_log = s_dateTimeIfEnabled + vs_msg + System.Environment.NewLine + System.Environment.NewLine + ms_log;
                    break;        
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void clearLog() {
            // The log is shared, so clearing it empties it for every page and user with the same
            // key.
            ms_log = string.Empty;
        }
    }
}
