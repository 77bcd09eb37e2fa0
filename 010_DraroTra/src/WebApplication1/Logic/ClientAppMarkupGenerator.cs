/*
 * Turns an XML file describing client apps into HTML download panels. GenerateMarkup opens the
 * file by path and loads it into an XmlDocument. For each ClientApp element anywhere in the file,
 * it walks Platforms/Platform and then Releases/Release, adding one download link for each release
 * whose URL isn't blank. A panel with the app's name and description opens just before the first
 * such link and closes after the app's last platform. Malformed XML is logged and makes the method
 * return an empty string.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using DraroTra.Logic;

namespace WebApplication1.Logic
{
    public static class ClientAppMarkupGenerator
    {
        public static string GenerateMarkup(string clientAppXml)
        {
            StringBuilder sb = new StringBuilder();

            // Parameters need to parse xml
            XmlReaderSettings settings = new XmlReaderSettings();
            // clientAppXml is a file path, not XML text; a missing or unreadable file throws from
            // this constructor, outside the XmlException handler below.
            using (FileStream fs = new FileStream(clientAppXml, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (XmlReader reader = XmlReader.Create(fs, settings))
            {
                XmlDocument xml = new XmlDocument();
                // Only XmlException is caught, so a malformed file is logged instead of being
                // thrown to the caller.
                try
                {
                    // load xml document
                    xml.Load(reader);

                    // Read every "ClientApp"
                    foreach (XmlElement cae in xml.SelectNodes("//ClientApp"))
                    {
                        // Tracks whether this app's panel header has been written, so each app
                        // gets at most one panel.
                        bool panelStarted = false;

                        // read <Name> and <Description>
                        string appName = ReadTextFromXmlElement(cae.SelectSingleNode("Name"));
                        string appDes = ReadTextFromXmlElement(cae.SelectSingleNode("Description"));
                        // Example: "Line one\r\nLine two" becomes "Line one<br/>Line two"; a
                        // missing Description stays null.
                        appDes = appDes?.Replace("\r", "").Replace("\n", "<br/>");

                        // Read <Platforms>
                        foreach (XmlElement pe in cae.SelectNodes("Platforms/Platform"))
                        {
                            // read <Name>
                            string platformName = ReadTextFromXmlElement(pe.SelectSingleNode("Name"));

                            // Read <Releases>
                            XmlNodeList reList = pe.SelectNodes("Releases/Release");
                            foreach (XmlElement re in reList)
                            {
                                // read <Name> and <URL>
                                string releaseName = ReadTextFromXmlElement(re.SelectSingleNode("Name"));
                                // A release with no URL element gets null here and is skipped by
                                // the blank check below.
                                string releaseUrl = ReadTextFromXmlElement(re.SelectSingleNode("URL"));

                                // check url length, only visible entry will be added to markup
                                if (!string.IsNullOrWhiteSpace(releaseUrl))
                                {
                                    // The header goes out just before the app's first visible
                                    // link, so an app whose releases all lack URLs produces no
                                    // markup at all.
                                    if (!panelStarted && reList.Count>0)
                                    {
                                        // add header
                                        sb.Append("<div class=\"col-md-6\"><div class=\"jumbotron\">");
                                        // AppendFormat writes a null name or description as empty
                                        // text.
                                        sb.AppendFormat("<h2>{0}</h2><p>{1}</p>", appName, appDes);
                                        panelStarted = true;
                                    }

                                    // add buttons
                                    sb.AppendFormat("<a class=\"btn btn-primary\" href=\"{0}\">", releaseUrl);
                                    sb.Append("<i class=\"glyphicon glyphicon-download\"></i>");
                                    // Example: platform "Windows" and release "Beta" give
                                    // "Download Windows (Beta)".
                                    sb.AppendFormat("<span> Download {0} ({1})</span>", platformName, releaseName);
                                    sb.Append("</a>");
                                    sb.Append("<br/>");
                                }
                            }
                        }

                        // The closing tags are written only when a header was opened, which keeps
                        // the divs balanced.
                        if (panelStarted)
                        {
                            // close pane
                            sb.Append("</div></div>");
                        }
                    }
                }
                catch (XmlException ex)
                {
                    // The log entry joins the file path with the inner exception, which may be
                    // null.
                    UsageLogHelper.AddUsageLogEntry("Startup", "XmlParse", false, 1, null,
                        $"{clientAppXml} {ex.InnerException}");
                    // Clearing the builder makes the method return an empty string after a parse
                    // error.
                    sb.Clear();
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Returns the concatenated text of the node and all its descendants, or null when the
        /// element was not found.
        /// </summary>
        private static string ReadTextFromXmlElement(XmlNode xe)
        {
            if (xe != null)
                return xe.InnerText;
            return null;
        }

    }
}
