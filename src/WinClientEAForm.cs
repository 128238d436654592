/*
 * Runs a tray-icon client for the user name from ClientExecuteUtilsClass.getUserName. It logs that
 * user on to a server, polls it every minute for new event messages, and offers a context menu
 * built by the server plus a small always-on-top quick-search window. Connection state lives in
 * shared flags (connecting, connected, userAborted, isBlinking): handleError sets them from each
 * server reply, and handleIconStatus turns them into the tray icon, tooltip, menu and
 * search-window state. connect starts the cycle, checkEATimer_Tick keeps polling, and
 * waitForDriveTimer retries connecting while the server reports that it is waiting for network
 * drives. Menu entries and quick-search options are parsed from XML the server returns, and UI
 * texts come from a built-in table that server texts replace once connected.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Collections;
using System.Xml;
using System.Threading;
using velrito.winclient.ClientExecuteUtils;
using Microsoft.Win32;
using System.ComponentModel;
using System.Xml.XPath;

namespace velrito.winclient.WinClientEA
{
    /// <summary>
    /// Serves both as the quick-search window and as the owner of the tray icon, timers and message
    /// loop; Main never shows it as a main form, so it stays hidden until showHideSearchWindow or
    /// enableDisableQuickSearch shows it.
    /// </summary>
    public class WinClientEAForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Win32 message id sent to top-level windows when logoff or shutdown is requested; WndProc
        /// uses it to set endSessionPending.
        /// </summary>
        const int WM_QUERYENDSESSION = 0x0011;

        private NotifyIcon trayIconEA;
        private ContextMenu contextMenu;
        private MenuItem menuItemExit;
        private System.Windows.Forms.Timer blinkTimer;
        private MenuItem menuItemShowQuickSearch;

        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Mirrors whether blinkTimer has been started, so the poll starts it only for the first
        /// new message and stops it only when it runs.
        /// </summary>
        private bool timerIsStarted = false;
        /// <summary>
        /// Sent to the server as text through "" + bool, which gives "True" or "False"; it is false
        /// only for the duration of menuItemConnectManu_Click.
        /// </summary>
        private bool waitForDrive = true;
        
        /// <summary>
        /// Holds every CustomMenuItem parsed from the server menu, nested ones included, so
        /// removeMenus can drop their ids and top-level entries.
        /// </summary>
        private ArrayList menuItemList = new ArrayList();

        private NotifyIcon trayIconEABlink;
        private System.Windows.Forms.Timer checkEATimer;
        /// <summary>
        /// Flips on each blinkTimer tick; handleIconStatus shows the blink icon while it is true
        /// and the connected icon otherwise.
        /// </summary>
        private bool isBlinking = false;
        private string givenUserName;
        private string ssoPortalUrl;
        private NotifyIcon trayIconEANotConnected;
        private NotifyIcon trayIconEAConnected;
        private ClientExecuteUtilsClass clientExecuteUtils;
        private MenuItem menuItemConnectDisconnect;
        private bool connected = false;
        private bool userAborted = false;
        /// <summary>
        /// True once the server menu has been loaded for the current connection, so the repeated
        /// handleIconStatus calls build it only once; removeMenus clears it.
        /// </summary>
        private bool menuIsActive = false;
        private bool connecting = false;
        private NotifyIcon trayIconEAConnecting;
        /// <summary>
        /// Time value of the last message that raised a balloon, parsed from lastItemTime; a poll
        /// reporting the same value again shows nothing new.
        /// </summary>
        private long lastLiTime = 0;
        private string actionText = null;
        private string lastItemObjectText = null;
        private string lastItemText = null;
        private System.Timers.Timer showBubbleTimer;
        private string lastItemTime = null;
        private string who = null;
        /// <summary>
        /// User setting from the Quicksearch menu item; formIsVisible below tracks whether the
        /// window is currently shown.
        /// </summary>
        private bool quickSearchVisible = true;
        private bool isMail = false;
        /// <summary>
        /// Maps the translated option text shown in comboBoxSearchItem to its search template.
        /// </summary>
        private Hashtable quickSearchElements = new Hashtable();
        private TextBox searchText;
        private ComboBox comboBoxSearchItem;
        private Button searchButton;
        private bool formIsVisible = false;
        /// <summary>
        /// Maps each generated menu id to its MenuItemBean, so menuItem_Click can find what to
        /// start for the clicked item.
        /// </summary>
        private Hashtable contextMenuParameters = new Hashtable();
        /// <summary>
        /// Set by WndProc on logoff or shutdown and never cleared here; timers and handleIconStatus
        /// then skip their work, and closing the form is no longer cancelled.
        /// </summary>
        private bool endSessionPending = false;
        private CustomNotifyIcon bubble = null;
        /// <summary>
        /// Becomes true only after the server texts have been loaded; until then each getText
        /// rebuilds the built-in table.
        /// </summary>
        private bool textKeysInitialized = false;
        private Hashtable textKeys = new Hashtable();
        /// <summary>
        /// Counter for menu ids; it is incremented before use, so the first id is "menuId_11", and
        /// it is never reset, so ids stay unique for the process.
        /// </summary>
        private long globalId = 10;
        private MenuItem menuItemConnectManu;
        private System.Windows.Forms.Timer waitForDriveTimer;

        public WinClientEAForm()
        {
            // Read before InitializeComponent and connect, because every server call sends this
            // name.
            givenUserName = ClientExecuteUtilsClass.getUserName();

            InitializeComponent();

            // initRegistry also creates clientExecuteUtils, which handlers such as
            // menuItemConnectDisconnect_Click use without calling getClientExecuteUtils.
            initRegistry();

            // starting killer thread, for (maybe) sleeping blinker threads
            KillerThread killer = new KillerThread();
            Thread killerThread = new Thread(new ThreadStart(killer.kill));
            killerThread.Start();

            // Connects at start-up with a balloon; when the server says it is waiting for network
            // drives, this arms waitForDriveTimer for later tries.
            connect(true);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Disposing the tray icon removes it from the notification area when the program
                // exits.
                trayIconEA.Dispose();

                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.LinkDemand, UnmanagedCode = true)]
        protected override void WndProc(ref System.Windows.Forms.Message m)
        {
            // Listen for operating system messages
            switch (m.Msg)
            {
                // The WM_QUERYENDSESSION message is sent when the user requests that 
                // the system be shut down. The wParam and lParam parameters indicate whether 
                // the system is shutting down or logging off. An application can 
                // prompt the user for confirmation, prepare to save data, and
                // perform other actions appropriate before the application 
                // terminates.
                case WM_QUERYENDSESSION:
                    // Only records the request; base.WndProc below still handles the message, so
                    // the session end is not blocked.
                    endSessionPending = true;
                    break;
            }
            base.WndProc(ref m);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(WinClientEAForm));
            this.trayIconEA = new System.Windows.Forms.NotifyIcon(this.components);
            this.contextMenu = new System.Windows.Forms.ContextMenu();
            this.menuItemShowQuickSearch = new System.Windows.Forms.MenuItem();
            this.menuItemConnectDisconnect = new System.Windows.Forms.MenuItem();
            this.menuItemConnectManu = new System.Windows.Forms.MenuItem();
            this.menuItemExit = new System.Windows.Forms.MenuItem();
            this.blinkTimer = new System.Windows.Forms.Timer(this.components);
            this.trayIconEABlink = new System.Windows.Forms.NotifyIcon(this.components);
            this.checkEATimer = new System.Windows.Forms.Timer(this.components);
            this.trayIconEANotConnected = new System.Windows.Forms.NotifyIcon(this.components);
            this.trayIconEAConnected = new System.Windows.Forms.NotifyIcon(this.components);
            this.trayIconEAConnecting = new System.Windows.Forms.NotifyIcon(this.components);
            this.showBubbleTimer = new System.Timers.Timer();
            this.searchText = new System.Windows.Forms.TextBox();
            this.comboBoxSearchItem = new System.Windows.Forms.ComboBox();
            this.searchButton = new System.Windows.Forms.Button();
            this.waitForDriveTimer = new System.Windows.Forms.Timer(this.components);
            ((System.ComponentModel.ISupportInitialize)(this.showBubbleTimer)).BeginInit();
            this.SuspendLayout();
            // 
            // trayIconEA
            // 
            this.trayIconEA.ContextMenu = this.contextMenu;
            this.trayIconEA.Icon = ((System.Drawing.Icon)(resources.GetObject("trayIconEA.Icon")));
            this.trayIconEA.Text = "Nicht verbunden....";
            this.trayIconEA.Visible = true;
            this.trayIconEA.DoubleClick += new System.EventHandler(this.trayIconEA_DoubleClick);
            this.trayIconEA.MouseDown += new System.Windows.Forms.MouseEventHandler(this.trayIconEA_MouseDown);
            // 
            // contextMenu
            // 
            this.contextMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.menuItemShowQuickSearch,
            this.menuItemConnectDisconnect,
            this.menuItemConnectManu,
            this.menuItemExit});
            // 
            // menuItemShowQuickSearch
            // 
            this.menuItemShowQuickSearch.Checked = true;
            this.menuItemShowQuickSearch.Index = 0;
            this.menuItemShowQuickSearch.Text = "Schnellsuche";
            this.menuItemShowQuickSearch.Click += new System.EventHandler(this.menuItemShowQuickSearch_Click);
            // 
            // menuItemConnectDisconnect
            // 
            this.menuItemConnectDisconnect.Index = 1;
            this.menuItemConnectDisconnect.Text = "Anmelden";
            this.menuItemConnectDisconnect.Click += new System.EventHandler(this.menuItemConnectDisconnect_Click);
            // 
            // menuItemConnectManu
            // 
            this.menuItemConnectManu.Index = 2;
            this.menuItemConnectManu.Text = "Manuell anmelden";
            this.menuItemConnectManu.Click += new System.EventHandler(this.menuItemConnectManu_Click);
            // 
            // menuItemExit
            // 
            this.menuItemExit.Index = 3;
            this.menuItemExit.Text = "Beenden";
            this.menuItemExit.Click += new System.EventHandler(this.menuItemExit_Click);
            // 
            // blinkTimer
            // 
            this.blinkTimer.Interval = 500;
            this.blinkTimer.Tick += new System.EventHandler(this.blinkTimer_Tick);
            // 
            // trayIconEABlink
            // 
            this.trayIconEABlink.Icon = ((System.Drawing.Icon)(resources.GetObject("trayIconEABlink.Icon")));
            this.trayIconEABlink.Text = "trayIconBlink";
            // 
            // checkEATimer
            // 
            this.checkEATimer.Interval = 60000;
            this.checkEATimer.Tick += new System.EventHandler(this.checkEATimer_Tick);
            // 
            // trayIconEANotConnected
            // 
            this.trayIconEANotConnected.Icon = ((System.Drawing.Icon)(resources.GetObject("trayIconEANotConnected.Icon")));
            this.trayIconEANotConnected.Text = "notifyIcon1";
            // 
            // trayIconEAConnected
            // 
            this.trayIconEAConnected.Icon = ((System.Drawing.Icon)(resources.GetObject("trayIconEAConnected.Icon")));
            this.trayIconEAConnected.Text = "notifyIcon1";
            // 
            // trayIconEAConnecting
            // 
            this.trayIconEAConnecting.Icon = ((System.Drawing.Icon)(resources.GetObject("trayIconEAConnecting.Icon")));
            this.trayIconEAConnecting.Text = "trayIconEAConnecting";
            // 
            // showBubbleTimer
            // 
            this.showBubbleTimer.Interval = 500;
            this.showBubbleTimer.SynchronizingObject = this;
            this.showBubbleTimer.Elapsed += new System.Timers.ElapsedEventHandler(this.showBubbleTimer_Elapsed);
            // 
            // searchText
            // 
            this.searchText.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.searchText.Location = new System.Drawing.Point(128, 4);
            this.searchText.Name = "searchText";
            this.searchText.Size = new System.Drawing.Size(176, 20);
            this.searchText.TabIndex = 0;
            this.searchText.KeyDown += new System.Windows.Forms.KeyEventHandler(this.searchText_KeyDown);
            // 
            // comboBoxSearchItem
            // 
            this.comboBoxSearchItem.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.comboBoxSearchItem.Location = new System.Drawing.Point(4, 4);
            this.comboBoxSearchItem.Name = "comboBoxSearchItem";
            this.comboBoxSearchItem.Size = new System.Drawing.Size(121, 21);
            this.comboBoxSearchItem.TabIndex = 1;
            this.comboBoxSearchItem.KeyDown += new System.Windows.Forms.KeyEventHandler(this.comboBoxSearchItem_KeyDown);
            // 
            // searchButton
            // 
            this.searchButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.searchButton.Location = new System.Drawing.Point(310, 4);
            this.searchButton.Name = "searchButton";
            this.searchButton.Size = new System.Drawing.Size(28, 20);
            this.searchButton.TabIndex = 2;
            this.searchButton.Text = "Go";
            this.searchButton.Click += new System.EventHandler(this.searchButton_Click);
            // 
            // waitForDriveTimer
            // 
            this.waitForDriveTimer.Interval = 10000;
            this.waitForDriveTimer.Tick += new System.EventHandler(this.waitForDriveTimer_Tick);
            // 
            // WinClientEAForm
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(4, 11);
            this.ClientSize = new System.Drawing.Size(340, 28);
            this.Controls.Add(this.searchButton);
            this.Controls.Add(this.comboBoxSearchItem);
            this.Controls.Add(this.searchText);
            this.Font = new System.Drawing.Font("Microsoft Sans Serif", 6.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "WinClientEAForm";
            this.ShowInTaskbar = false;
            this.Text = "Schnellsuche";
            this.TopMost = true;
            this.Deactivate += new System.EventHandler(this.WinClientEAForm_Deactivate);
            this.Activated += new System.EventHandler(this.WinClientEAForm_Activated);
            this.Closing += new System.ComponentModel.CancelEventHandler(this.WinClientEAForm_Closing);
            ((System.ComponentModel.ISupportInitialize)(this.showBubbleTimer)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        [STAThread]
        static void Main()
        {
            // The form is created but not passed to Run, so closing it does not end the message
            // loop; only Application.Exit in menuItemExit_Click does.
            new WinClientEAForm();
            System.Windows.Forms.Application.Run();

        }
        /// <summary>
        /// Shows the window at the bottom-right corner of the working area, or hides it, but only
        /// while the user has quick search enabled; with it disabled, the call changes nothing.
        /// </summary>
        private void showHideSearchWindow(bool show)
        {
            if (show && quickSearchVisible)
            {
                formIsVisible = true;
                this.FormBorderStyle = FormBorderStyle.FixedToolWindow;
                this.Show();
                
                int w, h;

                // get area available on desktop
                Rectangle r = System.Windows.Forms.SystemInformation.WorkingArea;
                // WorkingArea excludes the taskbar; with a right edge of 1920 and a window Width
                // of 346, Left becomes 1574, flush with the edge.
                w = r.Right;
                h = r.Bottom;
                    
                this.Left = w - this.Width;
                this.Top = h - this.Height;
            }
            else
            {
                if (quickSearchVisible)
                {
                    formIsVisible = false;
                    this.Hide();
                }
            }
        }

        /// <summary>
        /// Asks the server for the portal menu, adds its entries to the tray menu, and moves the
        /// fixed items behind them; any failure disconnects.
        /// </summary>
        private void generateContextMenu(Menu.MenuItemCollection itemColl)
        {
            try
            {
                // Set before any server call, so a nested handleIconStatus triggered by getText or
                // handleError during loading does not start a second build.
                if (!menuIsActive)
                {
                    menuIsActive = true;

                    getClientExecuteUtils();

                    Hashtable parameters = new Hashtable();
                    parameters.Add("userName", givenUserName);
                    parameters.Add("fromClient", "true");

                    // The reply is expected to carry the menu as an XML string under "xml".
                    Hashtable paramRet = clientExecuteUtils.callClientExecuteFunction(parameters, "object:getPortalMenu");
                    string xmlStr = (string)paramRet["xml"];

                    XmlDocument doc = new XmlDocument();
                    // With no resolver, the parser does not fetch external DTDs or entities named
                    // in the server XML.
                    doc.XmlResolver = null;

                    StringReader strReader = new StringReader(xmlStr);
                    doc.Load(strReader);

                    XmlNodeList topChildNodeList = doc.ChildNodes;
                    if (doc.HasChildNodes)
                    {
                        int childNodeCount = topChildNodeList.Count;

                        for (int i = 0; i < childNodeCount; i++)
                        {
                            XmlNode topChildNode = topChildNodeList.Item(i);
                            // doc.ChildNodes also holds the XML declaration and comments, so only
                            // the MenuEntries element is processed.
                            if (topChildNode.Name.Equals("MenuEntries"))
                            {
                                parseMenuEntries(topChildNode, itemColl);
                            }
                        }

                    }

                    // The server entries come first and the fixed items are moved to the end; with
                    // 4 fixed items and 3 server entries, c is 7, and Exit goes to index 6.
                    // menuItemConnectManu is not moved here.
                    int c = itemColl.Count;

                    menuItemShowQuickSearch.Index = c - 3;
                    menuItemConnectDisconnect.Index = c - 2;
                    menuItemExit.Index = c - 1;

                    menuItemShowQuickSearch.Text = getText("velrito.winclient.trayicon.menu.Quicksearch");
                    menuItemExit.Text = getText("velrito.winclient.trayicon.menu.Exit");
                }
            }
            catch (Exception)
            {
                // menuIsActive stays true here; disconnect sets userAborted, and handleIconStatus
                // then calls removeMenus, which clears the flag and removes any entries already
                // added.
                MessageBox.Show("Error loading context-menu, disconnecting...");
                disconnect();
            }
        }


        /// <summary>
        /// Adds one CustomMenuItem for each MenuEntry child to itemColl, recursing through
        /// parseMenuEntry for nested MenuEntries.
        /// </summary>
        private void parseMenuEntries(XmlNode node, Menu.MenuItemCollection itemColl)
        {
            if (node.HasChildNodes)
            {
                XmlNodeList childNodeList = node.ChildNodes;
                int childNodeCount = childNodeList.Count;

                CustomMenuItem[] cmiArr = new CustomMenuItem[childNodeCount];

                int index = 0;
                for (int i = 0; i < childNodeCount; i++)
                {
                    XmlNode childNode = childNodeList.Item(i);
                    if (childNode.Name.Equals("MenuEntry"))
                    {
                        // The index passed in counts only MenuEntry nodes.
                        cmiArr[index] = parseMenuEntry(childNode, index);
                        index++;
                    }
                }
                // other nodes, such as comments, leave no empty slots
                Array.Resize(ref cmiArr, index);
                // AddRange appends after the items already in the collection; the loop below then
                // sets each new item's Index so the server entries move to the front in document
                // order.
                itemColl.AddRange(cmiArr);

                int arrC = cmiArr.Length;
                for (int i = 0; i < arrC; i++)
                {
                    cmiArr[i].Index = i;
                }
            }
        }

        /// <summary>
        /// Builds one menu item from a MenuEntry element: Translation gives its text, nested
        /// MenuEntries give a submenu, and the remaining fields go into a MenuItemBean stored under
        /// a new id.
        /// </summary>
        private CustomMenuItem parseMenuEntry(XmlNode node, int index)
        {
            CustomMenuItem cmi = new CustomMenuItem();
            cmi.Index = index;
            MenuItemBean bean = new MenuItemBean();

            if (node.HasChildNodes)
            {
                XmlNodeList childNodeList = node.ChildNodes;
                int childNodeCount = childNodeList.Count;

                for (int i = 0; i < childNodeCount; i++)
                {
                    XmlNode childNode = childNodeList.Item(i);

                    // Fresh tables are made for each child, so only the one parsed for a
                    // Parameters or TransParameters element is kept; if either element appears
                    // twice, the later one wins.
                    Hashtable parameters = new Hashtable();
                    Hashtable transParameters = new Hashtable();

                    if (childNode.Name.Equals("Name"))
                    {
                        Console.WriteLine("Name: " + childNode.InnerText);

                    }
                    else if (childNode.Name.Equals("Translation"))
                    {
                        cmi.Text = childNode.InnerText;

                    }
                    else if (childNode.Name.Equals("ParameterIdentifier"))
                    {
                        bean.parameterIdentifier = childNode.InnerText;

                    }
                    else if (childNode.Name.Equals("ParameterAccessIdentifier"))
                    {
                        // ignore
                    }
                    else if (childNode.Name.Equals("MenuEntries"))
                    {
                        parseMenuEntries(childNode, cmi.MenuItems);
                    }
                    else if (childNode.Name.Equals("Parameters"))
                    {
                        parseParameters(childNode, parameters);
                        bean.parameters = parameters;
                    }
                    else if (childNode.Name.Equals("TransParameters"))
                    {
                        parseParameters(childNode, transParameters);
                        bean.transParameters = transParameters;
                    }
                    else if (childNode.Name.Equals("IsCustomEntry"))
                    {
                        // Boolean.Parse accepts only "true" or "false" in any case; anything else
                        // throws and ends the menu load in generateContextMenu's catch.
                        bean.isCustomEntry = Boolean.Parse(childNode.InnerText);
                    }
                }

            }

            // Each item gets a new id even on a reload, so contextMenuParameters.Add never meets a
            // key twice.
            globalId++;
            string id = "menuId_" + globalId;

            cmi.setId(id);

            contextMenuParameters.Add(cmi.getId(), bean);
            
            // Items with a submenu are also listed and also get the click handler; menuItem_Click
            // looks up whatever bean is stored for the id.
            menuItemList.Add(cmi);
            cmi.Click += new EventHandler(menuItem_Click);
            
            return cmi;
        }

        /// <summary>
        /// Reads each Parameter child of a Parameters or TransParameters element into paramHash;
        /// other children are skipped.
        /// </summary>
        private void parseParameters(XmlNode node, Hashtable paramHash)
        {
            if (node.HasChildNodes)
            {
                XmlNodeList childNodeList = node.ChildNodes;
                int childNodeCount = childNodeList.Count;

                for (int i = 0; i < childNodeCount; i++)
                {
                    XmlNode childNode = childNodeList.Item(i);
                    if (childNode.Name.Equals("Parameter"))
                    {
                        parseParameter(childNode, paramHash);
                    }
                }
            }
        }

        /// <summary>
        /// Takes the last Name and Value children of a Parameter element; a missing Value leaves
        /// null as the value.
        /// </summary>
        private void parseParameter(XmlNode node, Hashtable paramHash)
        {
            if (node.HasChildNodes)
            {
                XmlNodeList childNodeList = node.ChildNodes;
                int childNodeCount = childNodeList.Count;
                string paramName = null;
                string paramValue = null;

                for (int i = 0; i < childNodeCount; i++)
                {
                    XmlNode childNode = childNodeList.Item(i);
                    if (childNode.Name.Equals("Name"))
                    {
                        paramName = childNode.InnerText;

                    }
                    else if (childNode.Name.Equals("Value"))
                    {
                        paramValue = childNode.InnerText;
                    }
                }

                Console.WriteLine("Parameter: " + paramName + " = " + paramValue);

                // Hashtable.Add throws for a null name or a name already present, which ends the
                // menu load in generateContextMenu's catch.
                paramHash.Add(paramName, paramValue);
            }
        }

        /// <summary>
        /// Loads the quick-search options from the server into quickSearchElements and the combo
        /// box; a failure disconnects. It is reached only through initElementsText once the server
        /// texts are loaded.
        /// </summary>
        private void generateQuickSearchMenu()
        {
            try
            {
                getClientExecuteUtils();

                Hashtable parameters = new Hashtable();
                parameters.Add("userName", givenUserName);
                parameters.Add("fromClient", "true");

                Hashtable paramRet = clientExecuteUtils.callClientExecuteFunction(parameters, "object:getQuickSearch");
                string xmlStr = (string)paramRet["xml"];

                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;

                StringReader strReader = new StringReader(xmlStr);
                doc.Load(strReader);

                XmlNodeList topChildNodeList = doc.ChildNodes;
                if (doc.HasChildNodes)
                {
                    int childNodeCount = topChildNodeList.Count;

                    for (int i = 0; i < childNodeCount; i++)
                    {
                        XmlNode topChildNode = topChildNodeList.Item(i);
                        if (topChildNode.Name.Equals("QuickSearchEntries"))
                        {
                            parseQuickSearchEntries(topChildNode);
                        }
                    }
                }
            }
            catch (Exception)
            {
                MessageBox.Show("Error loading quick-search, disconnecting...");
                disconnect();
            }
        }

        private void parseQuickSearchEntries(XmlNode node)
        {
            if (node.HasChildNodes)
            {
                XmlNodeList childNodeList = node.ChildNodes;
                int childNodeCount = childNodeList.Count;

                for (int i = 0; i < childNodeCount; i++)
                {
                    XmlNode childNode = childNodeList.Item(i);
                    if (childNode.Name.Equals("Entry"))
                    {
                        parseQuickSearchEntry(childNode);
                    }
                }
            }
        }

        /// <summary>
        /// Adds an option only when Name, Translation and SearchOption are all present; Name is
        /// checked but not stored.
        /// </summary>
        private void parseQuickSearchEntry(XmlNode node)
        {
            if (node.HasChildNodes)
            {
                XmlNodeList childNodeList = node.ChildNodes;
                int childNodeCount = childNodeList.Count;

                string name = null;
                string translation = null;
                string searchOption = null;

                for (int i = 0; i < childNodeCount; i++)
                {
                    XmlNode childNode = childNodeList.Item(i);
                    if (childNode.Name.Equals("Name"))
                    {
                        name = childNode.InnerText;

                    }
                    else if (childNode.Name.Equals("Translation"))
                    {
                        translation = childNode.InnerText;

                    }
                    else if (childNode.Name.Equals("SearchOption"))
                    {
                        searchOption = childNode.InnerText;
                    }
                }

                if (name != null && translation != null && searchOption != null)
                {
                    // Keyed by the translated text shown in the combo box, since
                    // performQuickSearch looks the template up by the combo text; a repeated
                    // translation makes Add throw.
                    quickSearchElements.Add(translation, searchOption);
                    comboBoxSearchItem.Items.Add(translation);
                }
            }
        }

        /// <summary>
        /// Offers to register the installed StartBrowserClient.exe as the mailto handler unless a
        /// no-ask value in the registry key or a marker file in the application folder says not to.
        /// </summary>
        private void initRegistry()
        {
            RegistryKey rkey = null;
            // Creates the shared clientExecuteUtils instance that later handlers rely on.
            getClientExecuteUtils();
            try
            {
                // Opened writable so the default command can be replaced; if this fails or the key
                // is missing, the outer catch ends the method silently.
                rkey = Registry.ClassesRoot.OpenSubKey("mailto\\shell\\open\\command", true);

                String defaultValue = null;
                String noAsk = null;
                try
                {
                    // Missing values make ToString throw on null; the inner catches leave the
                    // variable null, which means "not set".
                    defaultValue = rkey.GetValue("").ToString();
                }
                catch (Exception)
                {
                    // ignore
                }
                try
                {
                    noAsk = rkey.GetValue("agorumcorenoask").ToString();
                }
                catch (Exception)
                {
                    // ignore
                }
                String appPath = ClientExecuteUtilsClass.getAppPath();

                if ( noAsk == null &&
                        System.IO.File.Exists(appPath + "\\agorumcorenoask")) {
                    noAsk = "true";
                }

                if ( noAsk == null) {
                    if ( defaultValue == null ||
                            defaultValue.IndexOf("StartBrowserClient.exe") == -1 ) {

                        DialogResult result = MessageBox.Show("velrito core ist nicht der Standard-Mail-Client, soll dies geändert werden?",
                            "Einstellung", MessageBoxButtons.YesNo);

                        if ( result == DialogResult.Yes)
                        {

                            // The shell puts the mailto address in place of %1, so the new-mail
                            // form opens with it as the recipient.
                            rkey.SetValue("", "\"" + clientExecuteUtils.getInstallPath()
                                            + "\\winclient\\StartBrowserClient.exe\" \"parameter.new.Mail\" \"attribute(toAddress)=%1\"");
                            rkey.Flush();
                        }
                        else
                        {
                            result = MessageBox.Show("Wollen Sie nochmal gefragt werden, ob der Mail-Client geändert werden soll?",
                                    "Einstellung", MessageBoxButtons.YesNo);

                            if ( result == DialogResult.No) {
                        
                                // An empty marker file is enough; its existence is what the check
                                // above looks for at the next start.
                                FileStream fs = new FileStream(appPath + "\\agorumcorenoask",
                                        FileMode.OpenOrCreate);
                                fs.Close();
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // ignore
            }
            finally
            {
                try
                {
                    // Closing runs in its own try because rkey is still null when opening the key
                    // failed.
                    rkey.Close();
                }
                catch (Exception)
                {
                    // ignore
                }
            }
        }

        // Handle Exit button and call exit method when clicked
        private void menuItemExit_Click(Object sender, System.EventArgs e)
        {
            // The server is told about the shutdown before the tray icon is removed and the
            // message loop ends.
            getClientExecuteUtils();
            Hashtable parameters = new Hashtable();
            parameters.Add("userName", givenUserName);
            parameters.Add("fromClient", "true");
            clientExecuteUtils.callClientExecuteFunction(parameters, "system:shutdown");

            Dispose(true);
            Application.Exit();
        }

        /// <summary>
        /// Opens the browser client on a server parameter identifier and feeds the result to
        /// handleError, which updates the connection state and icon.
        /// </summary>
        private void startWindowsBrowserClient(string identifier)
        {
            // Shows the connecting icon while the call runs; handleError clears connecting
            // afterwards.
            if (!connected)
            {
                connecting = true;
                handleIconStatus();
            }
            getClientExecuteUtils();

            Hashtable paramRet = clientExecuteUtils.startWindowsBrowserClientWithIdentifier(
                    identifier, givenUserName, 550, 450,
                    " ");

            handleError(paramRet);
        }

        /// <summary>
        /// Runs every 500 ms while a new message is pending, so the icon alternates once per tick;
        /// it stops and restores the normal icon once the client is disconnected or the user has
        /// aborted.
        /// </summary>
        private void blinkTimer_Tick(object sender, System.EventArgs e)
        {
            if (!endSessionPending)
            {
                if (connected)
                {
                    if (!userAborted)
                    {
                        isBlinking = !isBlinking;
                        handleIconStatus();
                    }
                    else
                    {
                        blinkTimer.Stop();
                        timerIsStarted = false;
                        isBlinking = false;
                        handleIconStatus();
                    }
                }
                else
                {
                    blinkTimer.Stop();
                    timerIsStarted = false;
                    isBlinking = false;
                    handleIconStatus();
                }
            }

        }

        /// <summary>
        /// Starts the action behind a server menu item: a standard entry opens its identifier, and
        /// a custom entry builds an executeAction.do URL carrying both parameter tables.
        /// </summary>
        private void menuItem_Click(object sender, System.EventArgs e)
        {
            CustomMenuItem cmi = (CustomMenuItem)sender;
            MenuItemBean bean = (MenuItemBean)contextMenuParameters[cmi.getId()];
            
            if (!connected)
            {
                connecting = true;
                handleIconStatus();
            }
            getClientExecuteUtils();

            if (!bean.isCustomEntry)
            {
                startWindowsBrowserClient(bean.parameterIdentifier);
            }
            else            
            {
                // With identifier x and parameters {a: 1}, the URL becomes
                // executeAction.do?parameterIdentifier=x&p=a||1; a Hashtable gives no fixed order
                // for several parameters, and a null value adds nothing after the two bars.
                string url = "executeAction.do?parameterIdentifier=" + bean.parameterIdentifier;

                Hashtable parameters = bean.parameters;
                Hashtable transParameters = bean.transParameters;

                if (parameters != null)
                {
                    ICollection keyList = parameters.Keys;

                    IEnumerator keyListEnum = keyList.GetEnumerator();
                    while ( keyListEnum.MoveNext() ) {
                        string key = (string)keyListEnum.Current;
                        string value = (string)parameters[key];

                            url += "&p="
                                    + key + "||"
                                    + value;
                    }
                }
                if (transParameters != null)
                {
                    ICollection keyList = transParameters.Keys;

                    IEnumerator keyListEnum = keyList.GetEnumerator();
                    while ( keyListEnum.MoveNext() ) {

                        string key = (string)keyListEnum.Current;
                        string value = (string)transParameters[key];

                        url += "&p=" + key + "||" + value;

                    }
                }

                Console.WriteLine("Calling: " + url);
                Hashtable paramRet = clientExecuteUtils.startWindowsBrowserClient(
                        url, givenUserName, 550, 450,
                        " ");
                handleError(paramRet);
            }
        }

        private void menuItemSearch_Click(Object sender, System.EventArgs e)
        {
            startWindowsBrowserClient("parameter.Search");
        }
        private void menuItemMyFiles_Click(Object sender, System.EventArgs e)
        {
            startWindowsBrowserClient("parameter.portalmenu.MyFiles");
        }
        private void menuItemMail_Click(Object sender, System.EventArgs e)
        {
            startWindowsBrowserClient("parameter.portalmenu.Mail");
        }
        private void menuItemFiles_Click(Object sender, System.EventArgs e)
        {
            startWindowsBrowserClient("parameter.portalmenu.Files");
        }
        private void menuItemNewMail_Click(object sender, System.EventArgs e)
        {
            startWindowsBrowserClient("parameter.new.Mail");
        }
        private void menuItemEA_Click(object sender, System.EventArgs e)
        {
            startEA();
        }

        /// <summary>
        /// Polls the server for new event messages every 60 seconds, shows a balloon and starts
        /// blinking for a new one, and stops blinking when none are pending.
        /// </summary>
        private void checkEATimer_Tick(Object sender, System.EventArgs e)
        {
            if (!endSessionPending)
            {
                // Stopped for the duration of the call and restarted at the end, so the next
                // minute counts from when this poll ended; while userAborted is set, polling stays
                // off until connect starts it again.
                checkEATimer.Stop();

                if (!userAborted)
                {
                    Console.WriteLine("checkEaTimer()");
                    if (!connected)
                    {
                        connecting = true;
                        handleIconStatus();
                    }
                    getClientExecuteUtils();

                    Hashtable parameters = new Hashtable();
                    parameters.Add("userName", givenUserName);
                    parameters.Add("waitForDrive", "" + waitForDrive);
                    parameters.Add("fromClient", "true");

                    Hashtable paramRet = null;

                    try
                    {
                        paramRet = clientExecuteUtils.callClientExecuteFunction(parameters, "ea:hasEAMessages");
                    }
                    catch (Exception)
                    {
                        connected = false;
                        killBrowserClient();
                        handleIconStatus();
                        // polling goes on, as after an error that the server reports
                        if (!userAborted)
                        {
                            checkEATimer.Start();
                        }
                        return;
                    }

                    // handleError returns false on a server-reported error; that skips the message
                    // handling but still reaches the restart below.
                    if (paramRet != null && handleError(paramRet))
                    {

                        string hasNewEAMessages = (string)paramRet["hasNewEAMessages"];
                        bool bHasNewMessages = Boolean.Parse(hasNewEAMessages);

                        if (bHasNewMessages)
                        {
                            actionText = (string)paramRet["actionText"];
                            lastItemObjectText = (string)paramRet["lastItemObjectText"];
                            lastItemText = (string)paramRet["lastItemText"];
                            lastItemTime = (string)paramRet["lastItemTime"];
                            who = (string)paramRet["who"];
                            isMail = Boolean.Parse((string)paramRet["isMail"]);

                            long liTime = Int64.Parse(lastItemTime);

                            // Only a changed time raises a balloon: a first reply of 1700 differs
                            // from the initial 0 and shows it, and a later reply of 1700 changes
                            // nothing while blinking goes on.
                            if (liTime != lastLiTime)
                            {
                                lastLiTime = liTime;

                                showBubble();

                                if (!timerIsStarted)
                                {
                                    blinkTimer.Start();
                                }
                                timerIsStarted = true;
                            }
                        }
                        else
                        {
                            if (timerIsStarted)
                            {
                                blinkTimer.Stop();
                            }
                            timerIsStarted = false;
                            isBlinking = false;
                            handleIconStatus();
                        }
                    }

                    if (!userAborted)
                    {
                        checkEATimer.Start();

                    }
                }
            }
        }
        
       
        /// <summary>
        /// Shows the balloon for the last message, built as object: "item" hasChanged action and
        /// then the ChangedFrom or FromTo label with the sender; nothing is shown after startEA has
        /// cleared the message.
        /// </summary>
        private void showBubble()
        {
            if (lastItemObjectText != null) {
                if ( bubble == null) {
                    bubble = new CustomNotifyIcon();
                }

                String brief = getText("velrito.winclient.trayicon.message.ChangedFrom") + " ";

                if (isMail) {
                    brief = getText("velrito.winclient.trayicon.message.FromTo") + " ";
                }

                brief += who;

                // The server texts replace these labels; before they are loaded, the built-in
                // table gives empty strings. The balloon timeout is 30000 ms.
                bubble.ShowBalloon(ToolTipIcon.Info, getText("velrito.winclient.trayicon.message.NewMessage"),
                        lastItemObjectText + ": \"" + lastItemText +
                        "\" " + getText("velrito.winclient.trayicon.message.Haschanged") + " " + actionText + "\n" + brief,
                        30000);
            }
        }

        /// <summary>
        /// A double click begins with a left button press, which starts the delayed balloon in
        /// trayIconEA_MouseDown; stopping that timer here keeps the balloon from opening over the
        /// list.
        /// </summary>
        private void trayIconEA_DoubleClick(Object sender, System.EventArgs e)
        {
            showBubbleTimer.Stop();
            startEA();
        }

        /// <summary>
        /// Opens the event list and marks it read on the server; the message fields are cleared
        /// first so that a later left click shows no balloon for messages already seen.
        /// </summary>
        private void startEA()
        {
            actionText = null;
            lastItemObjectText = null;
            lastItemText = null;
            who = null;
            isMail = false;
            if (connected)
            {
                startWindowsBrowserClient("parameter.portalmenu.EventAssistanceList");

                getClientExecuteUtils();

                Hashtable parameters = new Hashtable();
                parameters.Add("userName", givenUserName);
                parameters.Add("fromClient", "true");

                Hashtable paramRet = clientExecuteUtils.callClientExecuteFunction(parameters, "ea:setEARead");

                handleError(paramRet);

                // Opening the list marks messages read on the server and ends blinking, so the
                // next new message starts it again.
                blinkTimer.Stop();
                timerIsStarted = false;

                isBlinking = false;

                handleIconStatus();
            }
        }

        /// <summary>
        /// Creates the helper once and keeps it in the field; most callers ignore the return value
        /// and use the field directly.
        /// </summary>
        private ClientExecuteUtilsClass getClientExecuteUtils()
        {
            if (clientExecuteUtils == null)
            {
                clientExecuteUtils = new ClientExecuteUtilsClass();
            }

            return clientExecuteUtils;
        }

        /// <summary>
        /// Turns a server reply into connection state and returns true only when "status" equals
        /// "ok", case-sensitively. The reply must not be null and must contain "status".
        /// </summary>
        private bool handleError(Hashtable paramRet)
        {
            bool bReturn = false;

            if (!paramRet["status"].Equals("ok"))
            {
                // The mere presence of the key counts, whatever its value; userAborted then keeps
                // polling off and makes handleIconStatus show the disconnected state and remove
                // the menus.
                if (paramRet.ContainsKey("userAborted"))
                {
                    connected = false;
                    killBrowserClient();
                    userAborted = true;
                }
                else
                {
                    // A plain error keeps userAborted false, so handleIconStatus shows the error
                    // icon and checkEATimer_Tick keeps polling.
                    userAborted = false;
                    connected = false;
                    killBrowserClient();
                }
                bReturn = false;
            }
            else
            {
                connected = true;
                userAborted = false;
                bReturn = true;
            }

            // Each reply ends the connecting state, so the icon stops showing connecting whatever
            // the outcome.
            connecting = false;
            handleIconStatus();

            return bReturn;
        }

        /// <summary>
        /// Removes the server entries from the tray menu, drops their ids from
        /// contextMenuParameters, and puts the four fixed items back to their original positions so
        /// the next generateContextMenu starts from the same layout.
        /// </summary>
        private void removeMenus()
        {
            if (menuIsActive)
            {
                menuIsActive = false;
                int countMenus = menuItemList.Count;

                for (int i = 0; i < countMenus; i++)
                {
                    contextMenuParameters.Remove(((CustomMenuItem)menuItemList[i]).getId());
                    // Found by its position, as Index does not follow it under Mono; a submenu
                    // item is not in the tray menu and goes with its parent.
                    int position = contextMenu.MenuItems.IndexOf((System.Windows.Forms.MenuItem)menuItemList[i]);
                    if (position != -1)
                    {
                        contextMenu.MenuItems.RemoveAt(position);
                    }
                }

                menuItemList.Clear();

                // reset positions of the menu-items
                menuItemShowQuickSearch.Index = 0;
                menuItemConnectDisconnect.Index = 1;
                menuItemConnectManu.Index = 2;
                menuItemExit.Index = 3;
            }
        }

        /// <summary>
        /// Toggles the connection; while disconnected the same item runs connect, which shows the
        /// connected balloon on success.
        /// </summary>
        private void menuItemConnectDisconnect_Click(object sender, System.EventArgs e)
        {
            if (connected)
            {
                Hashtable parameters = new Hashtable();
                parameters.Add("userName", givenUserName);
                parameters.Add("fromClient", "true");

                // Uses the field directly; the constructor has already created it through
                // initRegistry.
                clientExecuteUtils.callClientExecuteFunction(parameters, "system:disconnect");

                disconnect();
            }
            else
            {
                connect(true);
            }

            handleIconStatus();
        }

        /// <summary>
        /// Ends the connection on this side only: browser clients are closed, polling stops, the
        /// search window hides, and the manual-connect item returns. Setting userAborted keeps the
        /// timers from reconnecting on their own.
        /// </summary>
        private void disconnect()
        {
            killBrowserClient();
            menuItemConnectManu.Visible = true;
            userAborted = true;
            connected = false;
            checkEATimer.Stop();
            showHideSearchWindow(false);
        }

        /// <summary>
        /// Kills every process on the machine named windowsbrowserclient in any letter case, so no
        /// browser-client window outlives the connection it was started for.
        /// </summary>
        private void killBrowserClient()
        {
            // kill old browser client class
            Process[] processes = System.Diagnostics.Process.GetProcesses();
            for (int i = 0; i < processes.GetLength(0); i++)
            {
                try
                {
                    Console.WriteLine(processes[i].ProcessName);
                    if (processes[i].ProcessName.ToLower().Equals("windowsbrowserclient"))
                    {
                        processes[i].Kill();
                    }
                }
                catch (Exception)
                {
                    // the process has ended since the list was taken
                }
            }
        }

        /// <summary>
        /// Asks the server whether the user can be connected, with hasEAMessages as the probe. On
        /// success it starts polling and hides the manual-connect item; if the reply says the
        /// server is waiting for network drives, it arms a 10-second retry. Other failures are left
        /// to handleError.
        /// </summary>
        private void connect(bool withBubble)
        {
            // The retry timer is stopped first so no retry fires while this attempt runs; it is
            // armed again only on the wait-for-drive path.
            waitForDriveTimer.Enabled = false;
            waitForDriveTimer.Stop();

            killBrowserClient();
            connecting = true;
            handleIconStatus();

            getClientExecuteUtils();

            Hashtable parameters = new Hashtable();
            parameters.Add("userName", givenUserName);
            parameters.Add("waitForDrive", "" + waitForDrive);
            parameters.Add("fromClient", "true");

            Hashtable paramRet = clientExecuteUtils.callClientExecuteFunction(parameters, "ea:hasEAMessages");

            // Read before handleError, which does not use it; only a failed reply is checked for
            // it below.
            string returnWaitForDrive = (string)paramRet["waitForDrive"];

            if (handleError(paramRet))
            {
                checkEATimer.Start();

                if (bubble == null)
                {
                    bubble = new CustomNotifyIcon();
                }

                bubble.ShowBalloon(ToolTipIcon.Info, getText("velrito.winclient.trayicon.message.State"),
                        getText("velrito.winclient.trayicon.message.Connected"),
                        5000);

                Hashtable parameters2 = new Hashtable();
                parameters2.Add("userName", givenUserName);
                parameters2.Add("waitForDrive", "" + waitForDrive);
                parameters2.Add("fromClient", "true");

                Hashtable paramRet2 = clientExecuteUtils
                            .callClientExecuteFunction(parameters2, "system:autoConnected");

                string autoConnected = (string)paramRet2["autoConnected"];

                bool automaticConnection = Boolean.Parse(autoConnected);

                menuItemConnectManu.Visible = false;
            }
            else
            {
                // Compared case-insensitively, so "True" or "true" both arm the retry; a missing
                // value means no retry.
                if (returnWaitForDrive != null &&
                        returnWaitForDrive.ToLower().Equals("true"))
                {
                    // waitForDriveTimer_Tick calls connect(false), so the hint balloon appears
                    // only on the first try and later retries run silently.
                    if (withBubble)
                    {
                        if (bubble == null)
                        {
                            bubble = new CustomNotifyIcon();
                        }

                        bubble.ShowBalloon(ToolTipIcon.Info, "Status", "Warte auf Netzlaufwerke...\n" +
                                "Bitte verbinden Sie mind. 1 Netzlaufwerk zu velrito core mit dem Benutzer \"" +
                                givenUserName + "\".\nOder melden Sie sich manuell an (hier rechte Maustaste)",
                                5000);
                    }

                    waitForDriveTimer.Enabled = true;
                    waitForDriveTimer.Start();
                }
            }
        }

        /// <summary>
        /// Applies the shared flags to the tray icon, tooltip, menu and search window, in the order
        /// connecting, then userAborted, then connected or blinking, then error. It returns at once
        /// during logoff or shutdown.
        /// </summary>
        private void handleIconStatus()
        {
            if (!endSessionPending)
            {
                // A new ResourceManager on each call loads the icons stored with the form under
                // the names set in InitializeComponent.
                System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(WinClientEAForm));
                if (connecting)
                {
                    trayIconEA.Icon = ((System.Drawing.Icon)(resources.GetObject("trayIconEAConnecting.Icon")));
                    // While not connected, getText uses the built-in table, so this label is
                    // available before any server texts are loaded.
                    trayIconEA.Text = getText("velrito.winclient.trayicon.state.Connecting");

                }
                else if (userAborted)
                {
                    trayIconEA.Icon = ((System.Drawing.Icon)(resources.GetObject("trayIconEA.Icon")));
                    menuItemConnectDisconnect.Text = getText("velrito.winclient.trayicon.menu.Connect");
                    removeMenus();
                    trayIconEA.Text = getText("velrito.winclient.trayicon.state.NotConnected");

                }
                else
                {
                    if (connected)
                    {
                        // When the user has turned quick search off, showHideSearchWindow ignores
                        // this call and the window stays hidden.
                        if (!formIsVisible)
                        {
                            showHideSearchWindow(true);
                        }

                        if (isBlinking)
                        {
                            trayIconEA.Icon = ((System.Drawing.Icon)(resources.GetObject("trayIconEABlink.Icon")));
                        }
                        else
                        {
                            trayIconEA.Icon = ((System.Drawing.Icon)(resources.GetObject("trayIconEAConnected.Icon")));
                        }
                        // Runs on every connected update, including each blink tick, but builds
                        // the menu only once per connection because of menuIsActive.
                        generateContextMenu(contextMenu.MenuItems);
                        // a menu that failed to load has disconnected
                        if (userAborted)
                        {
                            // The second call takes the userAborted branch, which removes any
                            // partly built menu and shows the disconnected state.
                            handleIconStatus();
                            return;
                        }

                        menuItemConnectDisconnect.Text = getText("velrito.winclient.trayicon.menu.Disconnect");
                        trayIconEA.Text = getText("velrito.winclient.trayicon.state.Connected");
                        this.Update();
                    }
                    else
                    {
                        trayIconEA.Icon = ((System.Drawing.Icon)(resources.GetObject("trayIconEANotConnected.Icon")));
                        menuItemConnectDisconnect.Text = getText("velrito.winclient.trayicon.menu.Connect");
                        removeMenus();
                        trayIconEA.Text = getText("velrito.winclient.trayicon.state.ErrorConnected");

                        if (formIsVisible)
                        {
                            showHideSearchWindow(false);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// One-shot: the timer is stopped on the first tick. SynchronizingObject set to the form
        /// makes this run on the UI thread.
        /// </summary>
        private void showBubbleTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (!endSessionPending)
            {
                showBubbleTimer.Stop();
                showBubble();
            }
        }

        /// <summary>
        /// Left click shows the balloon after 500 ms, giving a double click time to cancel it; the
        /// middle button opens the list at once. The right button shows the context menu attached
        /// to the icon.
        /// </summary>
        private void trayIconEA_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                showBubbleTimer.Start();
            }
            else if (e.Button == MouseButtons.Middle)
            {
                showBubbleTimer.Stop();
                startEA();
            }
        }

        private void WinClientEAForm_Activated(object sender, EventArgs e)
        {
            this.Opacity = 1;
        }

        private void WinClientEAForm_Deactivate(object sender, EventArgs e)
        {
            this.Opacity = 0.75;
        }

        /// <summary>
        /// Closing the visible window only turns quick search off and cancels the close. During a
        /// logoff or shutdown the close goes through, and a hidden form is not held open either.
        /// </summary>
        private void WinClientEAForm_Closing(object sender, CancelEventArgs e)
        {
            if (!endSessionPending)
            {
                if (formIsVisible)
                {
                    enableDisableQuickSearch();
                    e.Cancel = true;
                }
            }
        }

        private void menuItemShowQuickSearch_Click(object sender, EventArgs e)
        {
            enableDisableQuickSearch();
        }

        /// <summary>
        /// Flips the user setting and shows or hides the window to match; the window is shown at
        /// its last position and whatever the connection state.
        /// </summary>
        private void enableDisableQuickSearch()
        {
            // quickSearch enabled/disabled
            quickSearchVisible = !quickSearchVisible;

            if (quickSearchVisible)
            {
                // enable
                menuItemShowQuickSearch.Checked = true;
                formIsVisible = true;
                this.FormBorderStyle = FormBorderStyle.FixedToolWindow;
                this.Show();
            }
            else
            {
                // disable
                menuItemShowQuickSearch.Checked = false;
                formIsVisible = false;
                this.Hide();
            }


        }

        private void searchText_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
            {
                performQuickSearch();
            }
        }

        private void comboBoxSearchItem_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
            {
                performQuickSearch();
            }
        }

        private void searchButton_Click(object sender, EventArgs e)
        {
            performQuickSearch();
        }

        /// <summary>
        /// Sends the typed text to the server search, wrapped in the template of the chosen option,
        /// and feeds the result to handleError; it does nothing while disconnected.
        /// </summary>
        private void performQuickSearch()
        {
            if (connected)
            {
                getClientExecuteUtils();

                // replace all '"' for not BrowserClient-splitting problems
                String requestVal = searchText.Text;
                // Both characters are swapped for marker strings before encoding, so neither
                // reaches the browser client's argument splitting.
                requestVal = requestVal.Replace("\"", "XXXhokoXXX");
                requestVal = requestVal.Replace("\\", "XXXbackslashXXX");
                
                string defaultQuery = "";
                // Combo text that is not a known option, such as typed text, leaves defaultQuery
                // empty and sends the plain input.
                if (quickSearchElements.ContainsKey(comboBoxSearchItem.Text))
                {
                    defaultQuery = (string)quickSearchElements[comboBoxSearchItem.Text];
                }
                if (defaultQuery.Length > 0) {
                    // With template "type:mail ${query}" and input foo, the request becomes
                    // "type:mail foo"; a template without ${query} replaces the input entirely.
                    if ( defaultQuery.IndexOf("${query}") != -1) {
                        defaultQuery = defaultQuery.Replace(
                            "${query}", requestVal);
                    }
                    
                    requestVal = defaultQuery;
                }

                string url = "executeAction.do?parameterIdentifier=parameter.search.OpenSearch&p=query||" + clientExecuteUtils.encode(requestVal);
                Hashtable paramRet = clientExecuteUtils.startWindowsBrowserClient(
                        url, givenUserName, 550, 450,
                        " ");
                handleError(paramRet);
            }
        }

        private void initQuickSearchComboBox()
        {
            generateQuickSearchMenu();
            // The All label comes from the server texts that initTextKeys has just loaded.
            comboBoxSearchItem.Text = getText("velrito.roiwebui.portal.portalfooter.quicksearch.All");
        }

        /// <summary>
        /// Returns null for a key missing from the table and an empty string for a key whose
        /// built-in text is empty.
        /// </summary>
        private string getText(string key)
        {
            initTextKeys();
            return (string)textKeys[key];
        }

        /// <summary>
        /// Fills textKeys with built-in texts and, while connected, asks the server for all of them
        /// at once. Success sets textKeysInitialized and fills the window texts; otherwise the next
        /// getText rebuilds the table and tries again.
        /// </summary>
        private void initTextKeys()
        {
            if (!textKeysInitialized)
            {
                textKeys = new Hashtable();
                textKeys.Add("velrito.winclient.trayicon.menu.Connect", "Anmelden");
                textKeys.Add("velrito.winclient.trayicon.menu.Disconnect", "");
                textKeys.Add("velrito.winclient.trayicon.menu.Exit", "Beenden");
                textKeys.Add("velrito.winclient.trayicon.menu.Quicksearch", "Schnellsuche");
                textKeys.Add("velrito.winclient.trayicon.state.Connected", "");
                textKeys.Add("velrito.winclient.trayicon.state.NotConnected", "Nicht verbunden");
                textKeys.Add("velrito.winclient.trayicon.state.ErrorConnected", "Verbindungsfehler");
                textKeys.Add("velrito.winclient.trayicon.state.Connecting", "Verbinde...");
                textKeys.Add("velrito.winclient.trayicon.message.NewMessage", "");
                textKeys.Add("velrito.winclient.trayicon.message.Haschanged", "");
                textKeys.Add("velrito.winclient.trayicon.message.ChangedFrom", "");
                textKeys.Add("velrito.winclient.trayicon.message.FromTo", "");
                textKeys.Add("velrito.winclient.trayicon.message.State", "");
                textKeys.Add("velrito.winclient.trayicon.message.Connected", "");
                textKeys.Add("velrito.winclient.trayicon.quicksearchwindow.Title", "");
                textKeys.Add("velrito.winclient.trayicon.quicksearchwindow.Go", "");
                textKeys.Add("velrito.roiwebui.portal.portalfooter.quicksearch.All", "");
                textKeys.Add("velrito.roiwebui.portal.portalfooter.quicksearch.Forum", "");
                textKeys.Add("velrito.roiwebui.portal.portalfooter.quicksearch.ForumOrWiki", "");
                textKeys.Add("velrito.roiwebui.portal.portalfooter.quicksearch.Wiki", "");
                textKeys.Add("velrito.roiwebui.portal.portalfooter.quicksearch.AppCalendar", "");
                textKeys.Add("velrito.roiwebui.portal.portalfooter.quicksearch.Mail", "");
                textKeys.Add("velrito.roiwebui.portal.portalfooter.quicksearch.Doc", "");
                textKeys.Add("velrito.roiwebui.portal.portalfooter.quicksearch.Address", "");
                textKeys.Add("velrito.roiwebui.portal.portalfooter.quicksearch.Folder", "");
                textKeys.Add("velrito.roiwebui.portal.portalfooter.quicksearch.D4wProjectTime", "");

                if (connected)
                {
                    int keyCount = textKeys.Count;

                    String[] keyArr = new String[keyCount];
                    IEnumerator ie = textKeys.Keys.GetEnumerator();
                    // The keys are copied into an array so the server's texts array can be matched
                    // to them by position; texts[i] belongs to keyArr[i].
                    for (int i = 0; i < keyCount; i++)
                    {
                        ie.MoveNext();
                        keyArr[i] = (string)ie.Current;
                    }

                    getClientExecuteUtils();

                    Hashtable parameters = new Hashtable();
                    parameters.Add("userName", givenUserName);

                    parameters.Add("textKeys", keyArr);
                    parameters.Add("fromClient", "true");

                    Hashtable paramRet = clientExecuteUtils.callClientExecuteFunction(parameters, "system:getText");

                    if (paramRet["status"].Equals("ok"))
                    {
                        string[] texts = (string[])paramRet["texts"];

                        for (int i = 0; i < keyCount; i++)
                        {
                            textKeys.Remove(keyArr[i]);
                            textKeys.Add(keyArr[i], texts[i]);
                        }

                        // Set before initElementsText, whose getText calls would otherwise start
                        // another server load from inside this one.
                        textKeysInitialized = true;
                        initElementsText();
                    }

                    // Applied after the texts are stored; a failed reply sets connected to false,
                    // so nested getText calls made by handleIconStatus use the built-in table and
                    // do not call the server again.
                    handleError(paramRet);
                }
            }
        }

        /// <summary>
        /// Runs once per process, since textKeysInitialized is never reset; it also loads the
        /// quick-search options.
        /// </summary>
        private void initElementsText()
        {
            this.Text = getText("velrito.winclient.trayicon.quicksearchwindow.Title");
            searchButton.Text = getText("velrito.winclient.trayicon.quicksearchwindow.Go");
            initQuickSearchComboBox();
        }

        /// <summary>
        /// Disconnects, tells the server to reconnect without waiting for network drives, and
        /// connects again with waitForDrive still false, so the server is sent "False" here.
        /// </summary>
        private void menuItemConnectManu_Click(object sender, EventArgs e)
        {
            disconnect();
            handleIconStatus();

            Hashtable parameters = new Hashtable();
            parameters.Add("userName", givenUserName);
            waitForDrive = false;
            parameters.Add("waitForDrive", "" + waitForDrive);
            parameters.Add("fromClient", "true");

            clientExecuteUtils.callClientExecuteFunction(parameters, "system:manualReconnect");

            connect(true);
            handleIconStatus();

            // Restored after connect so that later retries and polls wait for drives again.
            waitForDrive = true;
        }

        /// <summary>
        /// Retries the connection every 10 seconds while armed; connect stops this timer first and
        /// arms it again only if the server still waits for drives.
        /// </summary>
        private void waitForDriveTimer_Tick(object sender, EventArgs e)
        {
            connect(false);
        }

        /// <summary>
        /// Data behind one server menu item, stored in contextMenuParameters under the item's id;
        /// the two tables stay null when the matching element is missing, and isCustomEntry
        /// defaults to false.
        /// </summary>
        public class MenuItemBean
        {
            public string parameterIdentifier;
            public Hashtable parameters;
            public Hashtable transParameters;
            public bool isCustomEntry;
        }

    }

}
