/*
 * Reads a browserCaps XML file and turns each case element directly under a top-level filter into
 * a flat Device holding name/value properties. Only flat cases are accepted: if any case contains
 * a nested filter, case or use element, the whole load fails. Each Device parses its case text
 * line by line as name=value pairs. When its match pattern is anchored with ^ and is otherwise
 * literal text, it also records that text as a plain prefix.
 */
using System;
using System.Xml;
using System.Collections;
using System.Collections.Specialized;
using System.Text.RegularExpressions;

namespace Albezo.Wurfl.BrowserCaps
{
    public class SimpleBrowserCapsReader
    {
        private XmlDocument doc;

        public Device[] Devices;

        public SimpleBrowserCapsReader(string file)
        {
          doc = new XmlDocument();
          // With a null resolver, Load does not fetch external DTDs or entities that the file
          // refers to.
          doc.XmlResolver = null;
          doc.Load(file);
         
          ArrayList arr = new ArrayList();
          foreach(XmlNode node in doc.SelectNodes("/browserCaps/filter/case"))
          {
              // This relative XPath union looks only at child elements of the case. A single
              // nested filter, case or use throws for the whole file, so a partial Devices array
              // is never produced.
              if (node.SelectNodes("filter|case|use").Count == 0)
              {
                  arr.Add(new Device(node));
              }
              else
              {
                  throw new ApplicationException(
                      string.Format("Too complicated browserCaps file. Cannot handle nested case sections.\r\n{0}", node.OuterXml));
              }
          }

          // If no matching case exists, the result is an empty array, not null.
          Devices = (Device[]) arr.ToArray(typeof(Device));
        }

        public class Device
        {
            public string Match;
            public NameValueCollection props
                = new NameValueCollection();

            public bool InitialSubstringMatch = false;
            /// <summary>
            /// This placeholder stays in place unless the match pattern turns out to be an anchored
            /// literal.
            /// </summary>
            public string InitialSubstring = "????";

            internal Device(XmlNode node)
            {
                // If a case has no match attribute, the indexer returns null and reading Value
                // throws.
                Match = node.Attributes["match"].Value;

                // InnerText joins all the text under the case. Splitting on '\n' leaves '\r' at
                // the end of CRLF lines, and the Trim below removes it.
                string[] lines = node.InnerText.Split(
                    new char[] { '\n' });
                
                foreach (string text in lines)
                {
                    string t = text.Trim();

                    if (t.Length == 0) continue;
                    // The limit of 2 keeps any later '=' inside the value, so "a=b=c" gives the
                    // name "a" and the value "b=c".
                    string[] nameval = t.Split("=".ToCharArray(), 2);
                    string name = nameval[0].Trim();
                    if (nameval.Length != 2) 
                        throw new ApplicationException(
                            string.Format("Strange line '{0}' in '{1}'", t, Match));
                    string val = nameval[1].Trim();

                    if (val.StartsWith("\"") &&
                        val.EndsWith("\""))
                    {
                        // Math.Max covers a lone quote: "\"" has length 1 and both starts and ends
                        // with a quote, so the result is Substring(1, 0), which is "".
                        val = val.Substring(1, Math.Max(val.Length - 2, 0));
                    }

                    // Indexer assignment replaces any earlier value, so when a name appears twice
                    // the last line wins.
                    props[name] = val;
                }

                // see if this block is a dumb header match
                if (Match.StartsWith("^"))
                {
                    string raw = Match.Substring(1);
                    // Removing every escaped pair such as "\." keeps escaped metacharacters from
                    // counting as regex syntax in the check below.
                    string r2 = Regex.Replace(raw, @"\\.", "");

                    if (r2.IndexOfAny(".*()[]^$+{}|?".ToCharArray()) < 0)
                    {
                        // Example: "^Nokia\.6" gives r2 "Nokia6", which has no metacharacters, so
                        // InitialSubstring becomes "Nokia.6" and then "Nokia.6/" below. A value
                        // such as "Mozilla/4" already has a slash and stays as it is.
                        InitialSubstring = Regex.Replace(raw, @"\\(.)", "$1");
                        InitialSubstringMatch = true;
                        if (InitialSubstring.IndexOf("/") < 0)
                            InitialSubstring += "/";
                    }
                    else
                    {
                        // Anchored patterns that are real regular expressions are rejected.
                        // Patterns without ^ are kept, with InitialSubstringMatch left false.
                        throw new ApplicationException(
                            string.Format("Match '{0}' is not initial substring ('{1}')", Match, r2));
                    }
                }
            }
        }
    }
}
