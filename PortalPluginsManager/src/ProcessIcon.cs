/*
 * Runs a tray-resident helper that hosts two loopback WebSocket servers (plain ws and TLS wss,
 * through the Fleck library), turns each loosely written client object literal into JSON, and runs
 * the requested device or print command before replying on the same socket. The constructor does
 * everything in order: it starts a timer that keeps the tray icon visible, loads settings (writing
 * the executable's folder back to the config and reading per-device timeouts in minutes), makes
 * sure the TLS certificate sits in the machine root store, and then starts both servers. Each
 * message goes through reformMessage, an enrollType check, getTimeout and then Parse_Message
 * inside a task bounded by a cancellation token source. If a port cannot be bound, the catch finds
 * which process owns each port, reports it and ends through CleanupAndExit. Display sets the icon
 * image, text, click handler and menu.
 */
using Fleck;
using PortalPluginsManager.Models;
using PortalPluginsManager.Properties;
using PortalPluginsManager.Utils;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Forms;

namespace PortalPluginsManager
{
    /// <summary>
    /// Owns the tray icon and the visibility timer and releases them in Dispose; the two servers
    /// and their connection list live only in constructor locals captured by the socket handlers.
    /// </summary>
    internal class ProcessIcon : IDisposable
    {
        /// <summary>
        /// Created in the constructor, given its image and menu in Display, and forced visible on
        /// every timer tick.
        /// </summary>
        private NotifyIcon ni;

        /// <summary>
        /// Fires every 60000 ms (one minute) and only re-shows the tray icon.
        /// </summary>
        private System.Timers.Timer icontimer;

        /// <summary>
        /// Each timeout is in minutes because the message handlers pass it to TimeSpan.FromMinutes;
        /// getSettings replaces the default of 1, and Convert.ToInt32 turns a missing key (null)
        /// into 0.
        /// </summary>
        public int MDETimeout = 1;
        public int MorphoTimeout = 1;
        public int SupremaTimeout = 1;
        public int NitgenTimeout = 1;
        public int OmnikeyTimeout = 1;
        public int PrintJobTimeout = 1;

        /// <summary>
        /// Must run before any timeout is used; the constructor calls it before the servers start
        /// and outside the try block, so a non-numeric setting throws FormatException out of the
        /// constructor itself.
        /// </summary>
        private void getSettings()
        {
            Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            // Uses the indexer directly, so the PortalClientPath key must already exist in the
            // config file; its value becomes the folder of the running assembly.
            config.AppSettings.Settings["PortalClientPath"].Value = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);

            config.Save(ConfigurationSaveMode.Modified);
            // Without the refresh, the AppSettings reads below would return the cached section
            // rather than the file just saved.
            ConfigurationManager.RefreshSection("appSettings");

            PluginHelpers.LogException("Portal Plugins", "Setting Portal Client Path...", EventLogEntryType.Information);

            MDETimeout = Convert.ToInt32(ConfigurationManager.AppSettings["MDETimeout"]);
            MorphoTimeout = Convert.ToInt32(ConfigurationManager.AppSettings["MorphoTimeout"]);
            SupremaTimeout = Convert.ToInt32(ConfigurationManager.AppSettings["SupremaTimeout"]);
            NitgenTimeout = Convert.ToInt32(ConfigurationManager.AppSettings["NitgenTimeout"]);
            OmnikeyTimeout = Convert.ToInt32(ConfigurationManager.AppSettings["OmnikeyTimeout"]);
            PrintJobTimeout = Convert.ToInt32(ConfigurationManager.AppSettings["PrintJobTimeout"]);
            // Stored on the shared static helper rather than on this instance, so other code can
            // read it without a ProcessIcon reference.
            PluginHelpers.printJobRetryWait = Convert.ToInt32(ConfigurationManager.AppSettings["PrintJobRetry"]);
        }

        //Unhandled Exceptions
        public void UnhandledThreadExceptionHandler(object sender, ThreadExceptionEventArgs e)
        {
            // Forwards the UI thread exception to the same prompt used for other unhandled
            // exceptions.
            HandleUnhandledException(e.Exception);
        }

        /// <summary>
        /// No is the default button (Button2), so only an explicit No exits; Yes returns and the
        /// application keeps running, and the exception itself is neither logged nor shown.
        /// </summary>
        public void HandleUnhandledException(Exception e)
        {
            if (MessageBox.Show("An unexpected error has occurred. Continue?", "My application",
                                   MessageBoxButtons.YesNo,
                                   MessageBoxIcon.Hand,
                                   MessageBoxDefaultButton.Button2) == DialogResult.No)
                Application.Exit();
        }

        /// <summary>
        /// Installs the embedded certificate only when the LocalMachine root store holds no valid
        /// certificate from the expected issuer with the expected friendly name.
        /// </summary>
        private void CheckCertificateInstalled()
        {
            X509Store X5Store= new X509Store(StoreName.Root, StoreLocation.LocalMachine);
            X5Store.Open(OpenFlags.ReadOnly);
            // The last argument true (validOnly) drops certificates that fail chain or date
            // validation, so an expired copy counts as not installed.
            X509Certificate2Collection certificate_Collection = X5Store.Certificates.Find(X509FindType.FindByIssuerName, "Privetra Technologies", true);
            bool isCertInstalled = false;
            if (certificate_Collection.Count > 0)
            {
                foreach (X509Certificate2 certificate_Coll in certificate_Collection)
                {
                    // An exact, case-sensitive match; a certificate from the same issuer with any
                    // other friendly name does not count.
                    if (certificate_Coll.FriendlyName == "portalpluginmanager127.0.0.1")
                    {
                        isCertInstalled = true;
                        break;
                    }
                    else
                    {
                        isCertInstalled = false;
                    }
                }
            }
            else
            {
                isCertInstalled = false;
            }

            if (!isCertInstalled)
            {
                InstallCertificate();
            }
        }

        //Install the certificate on the machine if needed
        private void InstallCertificate()
        {
            //Install the certificate silently
            byte[] data = Resources.PortalPluginManagerLH;
            // Must match the password of the embedded PFX; the constructor loads the same resource
            // with the same literal for the wss server, so both must change together.
            String pass = "CERTIFICATE_PASSWORD";
            X509Certificate2Collection certificateCollection = new X509Certificate2Collection();
            // PersistKeySet keeps the private key after this collection is gone; Import loads
            // every certificate in the PFX and only the first is added below, so an empty PFX
            // throws at the index.
            certificateCollection.Import(data, pass, X509KeyStorageFlags.PersistKeySet);
            X509Certificate2 portalClientPFX = certificateCollection[0];
            X509Store X5Store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
            // Writing to the LocalMachine root store needs elevated rights; a failure here
            // propagates through CheckCertificateInstalled and out of the constructor, which calls
            // it before its try block.
            X5Store.Open(OpenFlags.ReadWrite);
            X5Store.Add(portalClientPFX);
            X5Store.Close();
        }

        //Fix the message created by the client
        private string reformMessage(string message)
        {
            // Rebuilds the text as one flat JSON object. Example:
            // {'enrollType':'mde','validatePlugin':'true'} becomes the segment
            // 'enrollType':'mde','validatePlugin':'true', splits into two pairs and each pair at
            // its first colon; the key 'enrollType' has its quotes swapped to give "enrollType":,
            // the value 'mde' loses its leading and trailing single quote and is wrapped to give
            // "mde",, and the result is {"enrollType":"mde","validatePlugin":"true"}.
            StringBuilder sb = new StringBuilder("{");
            char[] parens = { '{', '}' };
            char[] colonchar = { ':' };
            char[] squote = { '\'' };

            message = message.TrimStart();
            message = message.TrimEnd();

            // Splitting on both brace characters flattens any nested object: its pairs are written
            // into the same top-level object.
            string[] msgarry = message.Split(parens, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < msgarry.Length; i++)
            {
                // A comma or colon inside a quoted value belongs to the value.
                string[] pairs = Regex.Split(msgarry[i], ",(?=(?:[^'\"]|'[^']*'|\"[^\"]*\")*$)");
                for (int j = 0; j < pairs.Length; j++)
                {
                    // The count of 2 splits at the first colon only, so later colons such as in
                    // 10:30 stay in the value; a pair without a colon yields one element and emits
                    // just the key and a colon.
                    string[] keyAndValue = pairs[j].Split(colonchar, 2, StringSplitOptions.None);
                    for (int n = 0; n < keyAndValue.Length; n++)
                    {
                        if (keyAndValue[n].TrimStart().StartsWith("'"))
                        {
                            //if message element starts with '
                            if (n == 0)
                            {
                                //if it's one of the first part of the split it should not contain content
                                //append key with quotes, and remove the '
                                sb.Append(keyAndValue[n].TrimStart().Replace("'", "\"").TrimEnd() + ":");
                            }
                            else if (n == 1)
                            {
                                //otherwise, it should be value
                                string value = "\"" + keyAndValue[n].TrimStart().Remove(0, 1).TrimEnd().TrimEnd(squote) + "\"";
                                // Every value ends with a comma; the last one is removed after the
                                // loops.
                                sb.Append(value + ",");
                            }
                        }
                        else if (keyAndValue[n].TrimStart().StartsWith("\""))
                        {
                            //if message element starts with "
                            if (n == 0)
                            {
                                //if it's one of the first part of the split it should not contain content
                                sb.Append(keyAndValue[n].TrimStart().TrimEnd() + ":");
                            }
                            else if (n == 1)
                            {
                                // Double-quoted values are already JSON strings and are appended
                                // untrimmed.
                                sb.Append(keyAndValue[n] + ",");
                            }
                        }
                        else
                        {
                            //if message element starts with neither ' or " 
                            if (n == 0)
                            {
                                //if it's one of the first part of the split it should not contain content
                                sb.Append(keyAndValue[n].TrimStart().TrimEnd() + ":");
                            }
                            else if (n == 1)
                            {
                                // Unquoted values such as numbers or true are appended as written;
                                // unquoted keys in the branch above are trimmed but left unquoted.
                                sb.Append(keyAndValue[n] + ",");
                            }
                        }
                    }
                }
            }
            // Drops the final comma; for an empty or whitespace-only message nothing was appended,
            // so this removes the opening brace and the result is just }.
            sb.Length -= 1;
            sb.Append("}");
            Console.WriteLine("Fixed Message - " + sb.ToString());

            return sb.ToString();
        }

        //return the timeout for the specified client
        private int getTimeout(string msg)
        {
            // Values are minutes; the constructor calls this only for the six recognised names, so
            // the fallback of 1 is not reached from there.
            int clientTimeout = 1;
            if (msg == "mde")
            {
                clientTimeout = MDETimeout;
            }
            else if (msg == "morpho")
            {
                clientTimeout = MorphoTimeout;
            }
            else if (msg == "nitgen")
            {
                clientTimeout = NitgenTimeout;
            }
            else if (msg == "suprema")
            {
                clientTimeout = SupremaTimeout;
            }
            else if (msg == "print")
            {
                clientTimeout = PrintJobTimeout;
            }
            else if (msg == "omnikey")
            {
                clientTimeout = OmnikeyTimeout;
            }
            return clientTimeout;
        }

        //Initialize Portal Plugin Manager process
        public ProcessIcon()
        {
            // Enabled = true already starts the timer and Start leaves it running; the first tick
            // comes after a minute, by which time ni has been assigned below.
            icontimer = new System.Timers.Timer();
            icontimer.Enabled = true;
            icontimer.Interval = 60000.0;
            icontimer.Elapsed += icontimer_Elapsed;
            icontimer.Start();

            //force update of assemblies
            PluginHelpers.LogException("Portal Plugins", "Loading references...", EventLogEntryType.Information);

            ni = new NotifyIcon();
            // Hooked before settings are loaded or servers started, so assemblies that fail to
            // load later go through the helper's resolve handler.
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(DLLImportHelper.currentDomain_AssemblyResolve);

            //update configuration file variable
            PluginHelpers.LogException("Portal Plugins", "Loading settings...", EventLogEntryType.Information);
            getSettings();

            //initialize socket connection
            var WS_Port = ConfigurationManager.AppSettings["PluginManagerWSPort"];
            // Both ports are read after getSettings refreshed the section, so they reflect the
            // saved config file.
            var WSS_Port = ConfigurationManager.AppSettings["PluginManagerWSSPort"];
            PluginHelpers.LogException("Portal Plugins", "Localhost Socket Server (127.0.0.1) started on Ports " + WS_Port + " (ws://) and " + WSS_Port + " (wss://)", EventLogEntryType.Information);

            // Shared by both servers' handlers, which run on Fleck's threads, hence every add and
            // remove takes the list's lock.
            var allSockets = new List<IWebSocketConnection>();
            var WsServer = new WebSocketServer("ws://127.0.0.1:" + WS_Port);
            // Disabling Nagle's algorithm sends the small replies immediately instead of batching
            // them.
            WsServer.ListenerSocket.NoDelay = true;
            var WssServer = new WebSocketServer("wss://127.0.0.1:" + WSS_Port);
            WssServer.ListenerSocket.NoDelay = true;
            // Places the certificate in the machine trust store so local clients can trust the wss
            // endpoint; the server itself loads the certificate from the embedded bytes on the
            // next line, not from the store.
            CheckCertificateInstalled();
            WssServer.Certificate = new X509Certificate2(Resources.PortalPluginManagerLH, "CERTIFICATE_PASSWORD");

            // Captured by both message handlers and reassigned from getTimeout for each message
            // before the token source is built.
            int timeout = 1;
            try
            {
                // Starting binds the port; a port already in use raises SocketException, handled
                // in the first catch below.
                WsServer.Start(socket =>
                {
                    socket.OnOpen = () =>
                    {
                        lock (allSockets)
                            allSockets.Add(socket);
                    };
                    socket.OnClose = () =>
                    {
                        try
                        {
                            lock (allSockets)
                                allSockets.Remove(socket);
                        }
                        catch (Exception e)
                        {
                            PluginHelpers.LogException("Portal Plugins", "Error removing sockets: " + e.StackTrace.ToString(), EventLogEntryType.Information);
                        }
                    };

                    // Each message is logged, normalised to JSON and routed by enrollType; any
                    // enrollType outside the six names gets no reply.
                    socket.OnMessage = message =>
                    {
                        PluginHelpers.LogException("Portal Plugins", "Start: " + message, EventLogEntryType.Information);
                        string messageJson = reformMessage(message);
                        string msg = ParseHelpers.ParseSingleJSON<command>(messageJson).enrollType.ToString();

                        if (msg == "mde" || msg == "morpho" || msg == "nitgen" || msg == "suprema" || msg == "print" || msg == "omnikey")
                        {
                            string response = "";
                            timeout = getTimeout(msg);
                            Console.WriteLine("timeout for " + msg + " set to " + timeout.ToString());
                            // The source cancels itself after the device's timeout, e.g.
                            // MorphoTimeout 3 gives FromMinutes(3), 180 seconds, from now.
                            CancellationTokenSource tokenSource = new CancellationTokenSource(TimeSpan.FromMinutes(timeout));
                            CancellationToken token = tokenSource.Token;
                            Task MasterTask = new Task(() =>
                            {
                                // Parse_Message runs synchronously on the task and returns an
                                // empty string when the command threw or produced nothing.
                                response = Parse_Message(messageJson);
                                // An empty response sends a fixed failure object, e.g. for print
                                // {"enrollType":"print","validatePlugin":"notvalid"}; a response
                                // that arrives after the timeout is still sent. Cancelling
                                // afterwards keeps the loop below from sending a second time.
                                if (token.IsCancellationRequested || response == "")
                                {
                                    if (response == "")
                                    {
                                        PluginHelpers.LogException("Portal Plugins", "Error, response was empty as the job failed or timed out and nothing was available at the time to return.", EventLogEntryType.Information);
                                        socket.Send("{\"enrollType\":\"" + msg + "\",\"validatePlugin\":\"notvalid\"}");
                                    }
                                    else
                                    {
                                        PluginHelpers.LogException("Portal Plugins", "Task was cancelled normally, returning response to the client: " + response, EventLogEntryType.Information);
                                        socket.Send(response);
                                    }
                                    tokenSource.Cancel();
                                }

                                // Reached with a live token only when a response exists, so it
                                // sends that response once and cancels, which ends the loop.
                                while (!token.IsCancellationRequested)
                                {
                                    if (response != "")
                                    {
                                        Console.WriteLine("done, cancel token");
                                        socket.Send(response);
                                        tokenSource.Cancel();
                                    }
                                }

                            }, token);
                            MasterTask.Start();
                            // Blocks this handler until the task finishes, so the log lines below
                            // show the final response and status.
                            MasterTask.Wait();
                            Console.WriteLine(msg + ", task complete: " + MasterTask.IsCompleted.ToString() + ", task status: " + MasterTask.Status.ToString() + ", response: " + response);
                            PluginHelpers.LogException("Portal Plugins", "Done: " + response, EventLogEntryType.Information);
                        }
                    };

                });

                // Mirrors the ws handler exactly over TLS; any change to message handling must be
                // made in both.
                WssServer.Start(socket =>
                {
                    socket.OnOpen = () =>
                    {
                        lock (allSockets)
                            allSockets.Add(socket);
                    };
                    socket.OnClose = () =>
                    {
                        try
                        {
                            lock (allSockets)
                                allSockets.Remove(socket);
                        }
                        catch (Exception e)
                        {
                            PluginHelpers.LogException("Portal Plugins", "Error removing sockets: " + e.StackTrace.ToString(), EventLogEntryType.Information);
                        }
                    };

                    socket.OnMessage = message =>
                    {
                        PluginHelpers.LogException("Portal Plugins", "Start: " + message, EventLogEntryType.Information);
                        // Same reformMessage, enrollType routing and timeout handling as the ws
                        // handler.
                        string messageJson = reformMessage(message);
                        string msg = ParseHelpers.ParseSingleJSON<command>(messageJson).enrollType.ToString();

                        if (msg == "mde" || msg == "morpho" || msg == "nitgen" || msg == "suprema" || msg == "print" || msg == "omnikey")
                        {
                            string response = "";
                            timeout = getTimeout(msg);
                            Console.WriteLine("timeout for " + msg + " set to " + timeout.ToString());
                            CancellationTokenSource tokenSource = new CancellationTokenSource(TimeSpan.FromMinutes(timeout));
                            CancellationToken token = tokenSource.Token;
                            Task MasterTask = new Task(() =>
                            {
                                // Same flow as the ws handler: run the command, reply with the
                                // failure object when empty, otherwise send the response once.
                                response = Parse_Message(messageJson);
                                if (token.IsCancellationRequested || response == "")
                                {
                                    if (response == "")
                                    {
                                        PluginHelpers.LogException("Portal Plugins", "Error, response was empty as the job failed or timed out and nothing was available at the time to return.", EventLogEntryType.Information);
                                        socket.Send("{\"enrollType\":\"" + msg + "\",\"validatePlugin\":\"notvalid\"}");
                                    }
                                    else
                                    {
                                        PluginHelpers.LogException("Portal Plugins", "Task was cancelled normally, returning response to the client: " + response, EventLogEntryType.Information);
                                        socket.Send(response);
                                    }
                                    tokenSource.Cancel();
                                }

                                while(!token.IsCancellationRequested)
                                {
                                    if (response != "")
                                    {
                                        Console.WriteLine("done, cancel token");
                                        socket.Send(response);
                                        tokenSource.Cancel();
                                    }
                                }

                            }, token);
                            MasterTask.Start();
                            MasterTask.Wait();
                            Console.WriteLine(msg + ", task complete: " + MasterTask.IsCompleted.ToString() + ", task status: " + MasterTask.Status.ToString() + ", response: " + response);
                            PluginHelpers.LogException("Portal Plugins", "Done: " + response, EventLogEntryType.Information);
                        }

                    };

                });
            }
            catch(SocketException)
            {
                // Looks up the owner of each configured port in the system TCP table to tell the
                // user which program holds it.
                List<MIB_TCPROW_OWNER_PID> connectionsOnPortWS = Winsock.GetAllTCPConnections();
                MIB_TCPROW_OWNER_PID connectionWS = connectionsOnPortWS.Find(pid => pid.LocalPort == Convert.ToInt32(WS_Port));
                // A port owned by process ID 0 resolves to the system idle process named Idle,
                // which the branches below treat as not held by another program.
                Process processWS = Process.GetProcessById((int)connectionWS.ProcessId);
                string processNameWS = processWS.ProcessName;

                MIB_TCPROW_OWNER_PID connectionWSS = connectionsOnPortWS.Find(pid => pid.LocalPort == Convert.ToInt32(WSS_Port));
                Process processWSS = Process.GetProcessById((int)connectionWSS.ProcessId);
                string processNameWSS = processWSS.ProcessName;

                // Reports only the ws port, only the wss port, or both, depending on which owner
                // is a real program.
                if(processNameWS != "Idle" && processNameWSS == "Idle")
                {
                    PluginHelpers.LogException("Portal Plugins", "Port " + WS_Port + " is already in use by '" + processNameWS + ".exe' (Process ID: " + connectionWS.ProcessId + ")!" + Environment.NewLine + "Plugin Manager will now close.", EventLogEntryType.Error);
                    MessageBox.Show("Port " + WS_Port + " is already in use by '" + processNameWS + ".exe' (Process ID: " + connectionWS.ProcessId + ")!" + Environment.NewLine + "Plugin Manager will now close.", "Port Error!", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else if(processNameWS == "Idle" && processNameWSS != "Idle")
                {
                    PluginHelpers.LogException("Portal Plugins", "Port " + WSS_Port + " is already in use by '" + processNameWSS + ".exe' (Process ID: " + connectionWSS.ProcessId + ")!" + Environment.NewLine + "Plugin Manager will now close.", EventLogEntryType.Error);
                    MessageBox.Show("Port " + WSS_Port + " is already in use by '" + processNameWSS + ".exe' (Process ID: " + connectionWSS.ProcessId + ")!" + Environment.NewLine + "Plugin Manager will now close.", "Port Error!", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else
                {
                    PluginHelpers.LogException("Portal Plugins", "Port " + WS_Port + " is already in use by '" + processNameWS + ".exe' (Process ID: " + connectionWS.ProcessId + ")!" + Environment.NewLine + "Port " + WSS_Port + " is already in use by '" + processNameWSS + ".exe' (Process ID: " + connectionWSS.ProcessId + ")!" + Environment.NewLine + "Plugin Manager will now close.", EventLogEntryType.Error);
                    MessageBox.Show("Port " + WS_Port + " is already in use by '" + processNameWS + ".exe' (Process ID: " + connectionWS.ProcessId + ")!" + Environment.NewLine + "Port " + WSS_Port + " is already in use by '" + processNameWSS + ".exe' (Process ID: " + connectionWSS.ProcessId + ")!" + Environment.NewLine + "Plugin Manager will now close.", "Port Error!", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }

                // Called from the constructor, usually before a message loop exists on this
                // thread, in which case the process ends with exit code 1.
                CleanupAndExit();
            }
            catch (Exception e)
            {
                // Covers any other failure while starting the servers; setup steps before the try
                // propagate to the caller instead.
                PluginHelpers.LogException("Portal Plugins", "Unknown Error - " + e.StackTrace.ToString(), EventLogEntryType.Error);
                MessageBox.Show(e.Message, "Unknown Error!", MessageBoxButtons.OK, MessageBoxIcon.Error);
                CleanupAndExit();
            }
        }

        //make visible so it is not hidden if the icon is hidden
        private void icontimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Runs on a timer thread every minute and re-shows the icon in case something hid it.
            ni.Visible = true;
        }

        public void Display()
        {
            // Put the icon in the system tray and allow it react to mouse clicks.			

            ni.MouseClick += new MouseEventHandler(ni_MouseClick);
            // The icon and text come from the project resources; the right-click menu comes from
            // ContextMenus below.
            ni.Icon = Resources.portal_ico;
            ni.Text = "Portal Plugin Manager";
            ni.Visible = true;

            ni.ContextMenuStrip = new ContextMenus().Create();
        }

        void ni_MouseClick(object sender, MouseEventArgs e)
        {
            // Only the left button is handled here; the right button opens the ContextMenuStrip.
            if (e.Button == MouseButtons.Left)
            {
                // Single left click brings up the main window.
                if (!PluginHelpers.isStatusLoaded)
                {
                    PluginHelpers.isStatusLoaded = true;
                    new PortalPluginForm().ShowDialog();
                    PluginHelpers.isStatusLoaded = false;
                }
                else
                {
                    // Finds the form by its Name, which must stay PortalPluginForm for this lookup
                    // and for ClosePortalPluginForm.
                    Application.OpenForms["PortalPluginForm"].BringToFront();
                }
            }
        }

        /// <summary>
        /// Returns the command or validation reply, or an empty string when the handler threw,
        /// which the socket handlers turn into the notvalid reply.
        /// </summary>
        private static string Parse_Message(string parsed_msg)
        {
            PluginHelpers.LogException("Portal Plugins", "Parse Message: " + parsed_msg, EventLogEntryType.Information);
            string returnMSG = "";

            string msg = ParseHelpers.ParseSingleJSON<command>(parsed_msg).enrollType.ToString();
            // validate is true only when validatePlugin is present and converts to true; a
            // non-boolean string makes Convert.ToBoolean throw here, outside the try blocks.
            bool validate = ParseHelpers.ParseSingleJSON<command>(parsed_msg).validatePlugin != null ? Convert.ToBoolean(ParseHelpers.ParseSingleJSON<command>(parsed_msg).validatePlugin) : false;
            
            // When the status form is open it is closed first, then the same validation or command
            // dispatch runs as in the else branch.
            if (PluginHelpers.isStatusLoaded == true)
            {
                try
                {
                    // Runs on a socket thread, so the close is marshalled to the form's UI thread
                    // inside ClosePortalPluginForm.
                    ClosePortalPluginForm();
                }
                catch (Exception e)
                {
                    PluginHelpers.LogException(DateTime.Now.ToString(), e.Message, EventLogEntryType.Information);
                }

                try
                {
                    if (validate)
                        returnMSG = Messages.ValidationMessages.Validation(msg, parsed_msg);
                    else
                        returnMSG = Messages.CommandMessages.Command(msg, parsed_msg);
                }
                catch (Exception e)
                {
                    PluginHelpers.LogException(DateTime.Now.ToString(), e.Message, EventLogEntryType.Information);
                }
            }
            else
            {
                try
                {
                    if (validate)
                        returnMSG = Messages.ValidationMessages.Validation(msg, parsed_msg);
                    else
                        returnMSG = Messages.CommandMessages.Command(msg, parsed_msg);
                }
                catch (Exception e)
                {
                    PluginHelpers.LogException(DateTime.Now.ToString(), e.Message, EventLogEntryType.Information);
                }
            }

            return returnMSG;
        }

        //Clean Up Plugin Manager
        public static void CleanupAndExit()
        {
            // Status form closes before exit so its close runs on its own thread.
            ClosePortalPluginForm();

            // MessageLoop is true only when the calling thread runs a message loop; from the
            // constructor or a socket thread it is false and Environment.Exit(1) ends the process
            // at once.
            if (Application.MessageLoop)
                Application.Exit();
            else
                Environment.Exit(1);
        }

        //Close Portal Plugin form
        private static void ClosePortalPluginForm()
        {
            // Walks backwards because closing a form removes it from OpenForms and shifts the
            // indexes after it.
            FormCollection fc = System.Windows.Forms.Application.OpenForms;

            for (int i = fc.Count - 1; i >= 0; i--)
                if (fc[i].Name == "PortalPluginForm")
                {
                    // Invoke runs synchronously on the form's UI thread, so the index i still
                    // refers to the same form inside the delegate.
                    System.Windows.Forms.Application.OpenForms[i].Invoke((MethodInvoker)delegate
                    {
                        System.Windows.Forms.Application.OpenForms[i].Close();
                    });
                }
        }

        private static void CloseSupremaCaptureForm()
        {
            // Same backward walk and UI-thread marshalling as ClosePortalPluginForm, but disposes
            // each matching form instead of closing it.
            FormCollection fc = System.Windows.Forms.Application.OpenForms;

            for (int i = fc.Count - 1; i >= 0; i--)
                if (fc[i].Name == "SupremaCaptureForm")
                {
                    System.Windows.Forms.Application.OpenForms[i].Invoke((MethodInvoker)delegate
                    {
                        System.Windows.Forms.Application.OpenForms[i].Dispose();
                    });
                }
        }

        /// <summary>
        /// The disposed flag makes repeat calls return at once; managed objects (timer and tray
        /// icon) are released only when disposing is true, never on the finalizer path.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
                return;

            if (!disposed)
            {
                if (disposing)
                {
                    if (icontimer != null)
                    {
                        icontimer.Stop();
                        icontimer.Dispose();
                        icontimer = null;
                    }
                    // free managed resources
                    ni.Dispose();
                }

                disposed = true;
            }
            disposed = true;
        }

        /// <summary>
        /// Set at the end of Dispose(bool) and checked at its start so cleanup runs once.
        /// </summary>
        private bool disposed;

        /// <summary>
        /// After cleanup, SuppressFinalize keeps the finalizer from running for this instance.
        /// </summary>
        public void Dispose()
        {
            ni.Dispose();
            // Dispose of unmanaged resources.
            Dispose(true);
            // Suppress finalization.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Calls Dispose(false), which releases nothing managed and only marks the instance
        /// disposed.
        /// </summary>
        ~ProcessIcon()
        {
            Dispose(false);
        }
    }
}
