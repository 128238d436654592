/*
 * Sends a named function call to the server as an XML POST and turns the XML reply back into a
 * Hashtable. It also starts WindowsBrowserClient.exe on a page of the same server. Both take the
 * server address from the serverUrl setting of WinClientEA.exe's configuration, which is read once
 * when an instance is made. writeParameters and readParameters define the one XML form used in
 * both directions, so string and string[] values come back with the same names and kinds. Network
 * failures and failed process starts come back as a Hashtable with status error and a reason, not
 * as an exception.
 */
using System;
using System.Collections;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;
using System.Xml;

// The stand-in server of stubs/ speaks the same XML form.
[assembly: InternalsVisibleTo("VelritoCoreServer")]

namespace velrito.winclient.ClientExecuteUtils
{
    /// <summary>
    /// The client side of every call to the velrito core server, and the start of the browser
    /// client.
    /// </summary>
    public class ClientExecuteUtilsClass
    {
        // The server's address, set by the program's configuration file.
        private string serverUrl = ConfigurationManager.OpenExeConfiguration(Path.Combine(getAppPath(), "WinClientEA.exe"))
                .AppSettings.Settings["serverUrl"].Value;

        public static string getUserName()
        {
            return Environment.UserName;
        }

        public static string getAppPath()
        {
            // Location is the assembly file's full path, so this is the folder holding it,
            // whatever the current directory is.
            return Path.GetDirectoryName(typeof(ClientExecuteUtilsClass).Assembly.Location);
        }

        // The program lives in the winclient folder of the velrito core install folder.
        public string getInstallPath()
        {
            // The parent of the app folder: an app path ending in \velrito\winclient gives the
            // path ending in \velrito.
            return Path.GetDirectoryName(getAppPath());
        }

        public string encode(string text)
        {
            // Percent-escapes every reserved character, so ea:hasEAMessages goes into the query as
            // ea%3AhasEAMessages.
            return Uri.EscapeDataString(text);
        }

        public Hashtable callClientExecuteFunction(Hashtable parameters, string function)
        {
            try
            {
                // serverUrl is joined by plain concatenation, so the configured value has to end
                // with a slash.
                WebRequest request = WebRequest.Create(serverUrl + "clientExecute?function=" + encode(function));
                request.Method = "POST";
                request.ContentType = "text/xml; charset=utf-8";
                // The body must be complete and its stream closed before GetResponse sends the
                // request, and the using block keeps that order.
                using (Stream stream = request.GetRequestStream())
                {
                    writeParameters(parameters, stream);
                }
                using (WebResponse response = request.GetResponse())
                {
                    return readParameters(response.GetResponseStream());
                }
            }
            catch (WebException e)
            {
                // GetResponse also throws WebException for an HTTP error status, so those become
                // error replies too. An XmlException from a body that is not XML is not caught
                // here and reaches the caller.
                return errorReply(e);
            }
        }

        public Hashtable startWindowsBrowserClient(string url, string userName, int width, int height, string last)
        {
            try
            {
                // Width and height go unquoted and the rest quoted: url a.do, user max, 550, 450
                // and an empty last give "<serverUrl>a.do" "max" 550 450 "".
                Process.Start(Path.Combine(getAppPath(), "WindowsBrowserClient.exe"),
                        "\"" + serverUrl + url + "\" \"" + userName + "\" " + width + " " + height + " \"" + last + "\"");
            }
            catch (Exception e)
            {
                return errorReply(e);
            }
            // Process.Start does not wait, so ok means only that the program was started.
            Hashtable ret = new Hashtable();
            ret.Add("status", "ok");
            return ret;
        }

        public Hashtable startWindowsBrowserClientWithIdentifier(string identifier, string userName, int width, int height, string last)
        {
            // The identifier is appended unescaped, so it may carry further query parameters after
            // &, as the new-document entry in the tests does.
            return startWindowsBrowserClient("executeAction.do?parameterIdentifier=" + identifier,
                    userName, width, height, last);
        }

        private static Hashtable errorReply(Exception e)
        {
            Hashtable ret = new Hashtable();
            ret.Add("status", "error");
            ret.Add("reason", e.Message);
            return ret;
        }

        /// <summary>
        /// Writes the form that requests and replies share: Parameters/Parameter with Name and
        /// Value; the items of a string[] stand as Value elements inside Values.
        /// </summary>
        internal static void writeParameters(Hashtable parameters, Stream stream)
        {
            // Disposing the writer flushes it. With default settings it leaves the stream open for
            // the caller to close.
            using (XmlWriter writer = XmlWriter.Create(stream))
            {
                writer.WriteStartElement("Parameters");
                foreach (DictionaryEntry entry in parameters)
                {
                    writer.WriteStartElement("Parameter");
                    writer.WriteElementString("Name", (string)entry.Key);
                    string[] values = entry.Value as string[];
                    if (values == null)
                    {
                        writer.WriteElementString("Value", (string)entry.Value);
                    }
                    else
                    {
                        // An empty array still writes Values with no Value inside, and so reads
                        // back as an empty string[] rather than a string.
                        writer.WriteStartElement("Values");
                        foreach (string value in values)
                        {
                            writer.WriteElementString("Value", value);
                        }
                        writer.WriteEndElement();
                    }
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }
        }

        internal static Hashtable readParameters(Stream stream)
        {
            XmlDocument doc = new XmlDocument();
            // With no resolver, no external DTD or entity is fetched while loading.
            doc.XmlResolver = null;
            // Keeps text made only of spaces or line breaks, which would otherwise be dropped and
            // read back as empty.
            doc.PreserveWhitespace = true;
            // Throws XmlException on an empty or malformed body, such as a reply with no content.
            doc.Load(stream);

            Hashtable parameters = new Hashtable();
            foreach (XmlNode node in doc.SelectNodes("/Parameters/Parameter"))
            {
                XmlNode values = node["Values"];
                if (values == null)
                {
                    // The indexer, unlike Add, lets a repeated Name replace the earlier entry. A
                    // Parameter missing Name or Value throws NullReferenceException.
                    parameters[node["Name"].InnerText] = node["Value"].InnerText;
                }
                else
                {
                    XmlNodeList items = values.SelectNodes("Value");
                    string[] texts = new string[items.Count];
                    for (int i = 0; i < texts.Length; i++)
                    {
                        texts[i] = items[i].InnerText;
                    }
                    parameters[node["Name"].InnerText] = texts;
                }
            }
            return parameters;
        }
    }
}
