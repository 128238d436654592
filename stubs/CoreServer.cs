// Stand-in for the velrito core server, a whole host program that cannot be had here. It answers
// the functions that the client calls from its own state and the data files in data/, and takes
// two requests of its own for trying: connectDrive and addMessage.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Xml;
using velrito.winclient.ClientExecuteUtils;

namespace velrito.stubs
{
    public class CoreServer
    {
        private static readonly string[] messageKeys = { "actionText", "lastItemObjectText", "lastItemText", "who", "isMail" };

        private HttpListener listener = new HttpListener();
        private string dataPath;

        // user name -> whether the session came from a network drive
        public Dictionary<string, bool> sessions = new Dictionary<string, bool>();
        public HashSet<string> drives = new HashSet<string>();
        // user name -> unread event messages, oldest first
        public Dictionary<string, List<Hashtable>> unread = new Dictionary<string, List<Hashtable>>();

        public CoreServer(int port, string dataPath)
        {
            this.dataPath = dataPath;
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Thread thread = new Thread(run);
            thread.IsBackground = true;
            thread.Start();
        }

        static void Main(string[] args)
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            int port;
            if (args.Length > 0)
            {
                port = Int32.Parse(args[0]);
            }
            else
            {
                // the port of the address that the program's configuration file names
                XmlDocument config = new XmlDocument();
                config.Load(Path.Combine(dir, "WinClientEA.exe.config"));
                port = new Uri(config.SelectSingleNode("//add[@key='serverUrl']/@value").Value).Port;
            }
            new CoreServer(port, Path.Combine(dir, "data"));
            Console.WriteLine("velrito core stand-in listening on 127.0.0.1:" + port);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Stop()
        {
            listener.Close();
        }

        private void run()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    // closed
                    return;
                }
                Hashtable reply;
                string path = context.Request.Url.AbsolutePath;
                string user = context.Request.QueryString["userName"];
                lock (this)
                {
                    if (path.EndsWith("/clientExecute"))
                    {
                        Hashtable parameters = ClientExecuteUtilsClass.readParameters(context.Request.InputStream);
                        string function = context.Request.QueryString["function"];
                        Console.WriteLine(function + " userName=" + parameters["userName"]);
                        reply = execute(function, (string)parameters["userName"], parameters);
                    }
                    else if (path.EndsWith("/connectDrive"))
                    {
                        drives.Add(user);
                        reply = okReply();
                    }
                    else if (path.EndsWith("/addMessage"))
                    {
                        Hashtable message = new Hashtable();
                        foreach (string key in messageKeys)
                        {
                            message[key] = context.Request.QueryString[key] ?? "";
                        }
                        message["isMail"] = Boolean.Parse(context.Request.QueryString["isMail"] ?? "false").ToString();
                        addMessage(user, message);
                        reply = okReply();
                    }
                    else
                    {
                        reply = errorReply("unknown request " + path);
                    }
                }
                context.Response.ContentType = "text/xml; charset=utf-8";
                ClientExecuteUtilsClass.writeParameters(reply, context.Response.OutputStream);
                context.Response.Close();
            }
        }

        public void addMessage(string user, Hashtable message)
        {
            lock (this)
            {
                // the time of the message tells the client that it is a new one
                message["lastItemTime"] = DateTime.Now.Ticks.ToString();
                if (!unread.ContainsKey(user))
                {
                    unread[user] = new List<Hashtable>();
                }
                unread[user].Add(message);
            }
        }

        private Hashtable execute(string function, string user, Hashtable parameters)
        {
            Hashtable reply = okReply();
            switch (function)
            {
                case "ea:hasEAMessages":
                    if (!sessions.ContainsKey(user))
                    {
                        if (drives.Contains(user))
                        {
                            sessions[user] = true;
                        }
                        else if ("False".Equals(parameters["waitForDrive"]))
                        {
                            sessions[user] = false;
                        }
                        else
                        {
                            reply = errorReply("no network drive connected for " + user);
                            reply["waitForDrive"] = "true";
                            return reply;
                        }
                    }
                    List<Hashtable> messages;
                    bool hasNew = unread.TryGetValue(user, out messages) && messages.Count > 0;
                    reply["hasNewEAMessages"] = hasNew.ToString();
                    if (hasNew)
                    {
                        foreach (DictionaryEntry entry in messages[messages.Count - 1])
                        {
                            reply[entry.Key] = entry.Value;
                        }
                    }
                    break;
                case "ea:setEARead":
                    unread.Remove(user);
                    break;
                case "system:autoConnected":
                    bool fromDrive;
                    reply["autoConnected"] = (sessions.TryGetValue(user, out fromDrive) && fromDrive).ToString();
                    break;
                case "system:disconnect":
                case "system:manualReconnect":
                case "system:shutdown":
                    sessions.Remove(user);
                    break;
                case "object:getPortalMenu":
                    reply["xml"] = File.ReadAllText(Path.Combine(dataPath, "PortalMenu.xml"));
                    break;
                case "object:getQuickSearch":
                    reply["xml"] = File.ReadAllText(Path.Combine(dataPath, "QuickSearch.xml"));
                    break;
                case "system:getText":
                    Dictionary<string, string> germanTexts = new Dictionary<string, string>();
                    foreach (string line in File.ReadAllLines(Path.Combine(dataPath, "texts_de.properties")))
                    {
                        int equals = line.IndexOf('=');
                        if (equals > 0 && !line.StartsWith("#"))
                        {
                            germanTexts[line.Substring(0, equals)] = line.Substring(equals + 1);
                        }
                    }
                    string[] keys = (string[])parameters["textKeys"];
                    string[] texts = new string[keys.Length];
                    for (int i = 0; i < keys.Length; i++)
                    {
                        texts[i] = germanTexts.ContainsKey(keys[i]) ? germanTexts[keys[i]] : keys[i];
                    }
                    reply["texts"] = texts;
                    break;
                default:
                    reply = errorReply("unknown function " + function);
                    break;
            }
            return reply;
        }

        private static Hashtable okReply()
        {
            Hashtable reply = new Hashtable();
            reply["status"] = "ok";
            return reply;
        }

        private static Hashtable errorReply(string reason)
        {
            Hashtable reply = new Hashtable();
            reply["status"] = "error";
            reply["reason"] = reason;
            return reply;
        }
    }
}
