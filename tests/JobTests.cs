using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using velrito.winclient.ClientExecuteUtils;
using Xunit;
using Timer = System.Windows.Forms.Timer;

namespace velrito.winclient.Tests
{
    /// <summary>One test for each job of the program.</summary>
    [Collection("form")]
    public class JobTests : Harness
    {
        /// <summary>
        /// The message goes straight into the server's table, so isMail stays the text given here,
        /// True or False.
        /// </summary>
        private void addMessage(string isMail)
        {
            Hashtable message = new Hashtable();
            message["actionText"] = "bearbeitet";
            message["lastItemObjectText"] = "Angebot.pdf";
            message["lastItemText"] = "Seite 2";
            message["who"] = "Max Muster";
            message["isMail"] = isMail;
            server.addMessage(user, message);
        }

        [Fact]
        public void StartConnectsAndLoadsTheServersMenuTextsAndQuickSearch()
        {
            server.drives.Add(user);
            start();

            Assert.Equal("Status: Verbunden", balloon());
            Rectangle area = SystemInformation.WorkingArea;
            Assert.True(form.Visible);
            // The window sits in the bottom-right corner of the working area.
            Assert.Equal(new Point(area.Right - form.Width, area.Bottom - form.Height), form.Location);
            Assert.NotNull(menuItem("Eigene Dateien"));
            Assert.NotNull(menuItem("Neue E-Mail"));
            Assert.Equal("velrito Schnellsuche", form.Text);
            Assert.Equal("Los", get<Button>("searchButton").Text);
            Assert.Equal("Abmelden", get<MenuItem>("menuItemConnectDisconnect").Text);
            Assert.Equal("Verbunden mit velrito core", get<NotifyIcon>("trayIconEA").Text);
            ComboBox kinds = get<ComboBox>("comboBoxSearchItem");
            Assert.Equal(new[] { "Alle", "Dokumente", "E-Mails", "Ordner" }, kinds.Items.Cast<string>());
            Assert.Equal("Alle", kinds.Text);
            Assert.True(get<Timer>("checkEATimer").Enabled);
            Assert.False(get<MenuItem>("menuItemConnectManu").Visible);
        }

        [Fact]
        public void WaitsForANetworkDriveWithOneHintAndRetries()
        {
            // No drive is connected, so the server answers with an error that asks the client to
            // wait for a drive.
            start();
            Assert.Contains("Warte auf Netzlaufwerke", balloon());
            Timer retry = get<Timer>("waitForDriveTimer");
            Assert.True(retry.Enabled);

            call("waitForDriveTimer_Tick", null, EventArgs.Empty);
            // A second failed try shows no new balloon, so the hint appears once.
            Assert.Equal(": ", balloon());
            Assert.True(retry.Enabled);

            server.drives.Add(user);
            call("waitForDriveTimer_Tick", null, EventArgs.Empty);
            Assert.True(get<bool>("connected"));
            // The session is recorded as one that came from a network drive.
            Assert.True(server.sessions[user]);
            Assert.False(retry.Enabled);
        }

        [Fact]
        public void ALostConnectionShowsTheErrorStateWithoutServerMenuAndWindow()
        {
            server.drives.Add(user);
            start();
            // The listener is closed, so the next poll's request fails.
            server.Stop();
            poll();

            Assert.False(get<bool>("connected"));
            Assert.Equal("Verbindungsfehler", get<NotifyIcon>("trayIconEA").Text);
            Assert.Null(menuItem("Eigene Dateien"));
            Assert.False(form.Visible);

            // a reply that is not the server's form ends no polling either
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Task.Run(() =>
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    NetworkStream stream = client.GetStream();
                    byte[] request = new byte[65536];
                    string read = "";
                    // Reads until the request's closing tag, so the client has sent the whole body
                    // before the reply.
                    while (!read.Contains("</Parameters>"))
                    {
                        read += Encoding.UTF8.GetString(request, 0, stream.Read(request, 0, request.Length));
                    }
                    byte[] empty = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                    stream.Write(empty, 0, empty.Length);
                }
            });
            poll();
            listener.Stop();
            Assert.False(get<bool>("connected"));
            // The polling timer stays on, so a bad reply does not end polling.
            Assert.True(get<Timer>("checkEATimer").Enabled);
        }

        [Fact]
        public void PollingAnnouncesEachNewMessageOnceAndBlinksUntilNoneIsNew()
        {
            server.drives.Add(user);
            start();
            addMessage("False");
            poll();
            // The balloon joins the message's object, item and action texts, then the author;
            // isMail False gives the Geändert von line.
            Assert.Equal("Neue Nachricht: Angebot.pdf: \"Seite 2\" wurde bearbeitet\nGeändert von Max Muster", balloon());
            Assert.True(get<Timer>("blinkTimer").Enabled);
            call("blinkTimer_Tick", null, EventArgs.Empty);
            Assert.True(get<bool>("isBlinking"));

            poll();
            // The same message polled again gives no new balloon, because its time is unchanged.
            Assert.Equal(": ", balloon());
            addMessage("True");
            poll();
            // A mail message ends with Von/An instead.
            Assert.EndsWith("\nVon/An Max Muster", balloon());

            // With nothing unread, the server reports no new messages, and blinking stops.
            server.unread.Clear();
            poll();
            Assert.False(get<Timer>("blinkTimer").Enabled);
            Assert.False(get<bool>("isBlinking"));
        }

        [Fact]
        public void TrayClicksShowTheMessageAgainAndOpenTheEventList()
        {
            server.drives.Add(user);
            start();
            addMessage("False");
            poll();
            // Clears the first balloon so the next check sees only the one the click brings back.
            balloon();

            call("trayIconEA_MouseDown", null, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0));
            // Gives the repeated balloon time to appear before it is read.
            Thread.Sleep(1500);
            Assert.StartsWith("Neue Nachricht: Angebot.pdf", balloon());

            // A middle click opens the event list and marks the messages read on the server.
            call("trayIconEA_MouseDown", null, new MouseEventArgs(MouseButtons.Middle, 1, 0, 0, 0));
            string eventList = "executeAction.do?parameterIdentifier=parameter.portalmenu.EventAssistanceList " + user;
            Assert.Contains(eventList, browserLogWith(eventList));
            Assert.False(server.unread.ContainsKey(user));
            Assert.False(get<Timer>("blinkTimer").Enabled);

            addMessage("False");
            poll();
            Assert.True(get<Timer>("blinkTimer").Enabled);
            // A double-click also marks them read and stops blinking.
            call("trayIconEA_DoubleClick", null, EventArgs.Empty);
            Assert.False(server.unread.ContainsKey(user));
            Assert.False(get<Timer>("blinkTimer").Enabled);
        }

        [Fact]
        public void ServerMenuEntriesOpenTheirPages()
        {
            server.drives.Add(user);
            start();
            click("Eigene Dateien");
            click("Neue E-Mail");
            click("Neues Dokument");

            // Each entry's identifier, and for My Files also its 550 by 450 size, reaches the
            // browser client's command line.
            foreach (string page in new[] {
                    "executeAction.do?parameterIdentifier=parameter.portalmenu.MyFiles " + user + " 550 450",
                    "executeAction.do?parameterIdentifier=parameter.new.Mail ",
                    "executeAction.do?parameterIdentifier=parameter.new.Document&p=template||letter&p=title||Brief " })
            {
                Assert.Contains(page, browserLogWith(page));
            }
        }

        [Fact]
        public void QuickSearchOpensTheKindsTemplateWithTheEscapedEncodedText()
        {
            server.drives.Add(user);
            start();
            ui(() =>
            {
                get<ComboBox>("comboBoxSearchItem").Text = "Dokumente";
                get<TextBox>("searchText").Text = "Angebot \"2026\" C:\\x";
            });
            call("searchText_KeyDown", null, new KeyEventArgs(Keys.Return));

            // Dokumente adds the type:doc prefix. The quotes and the backslash become the marker
            // texts shown, and the result is percent-escaped, with colon as %3A and space as %20.
            string search = "executeAction.do?parameterIdentifier=parameter.search.OpenSearch&p=query||"
                    + "type%3Adoc%20Angebot%20XXXhokoXXX2026XXXhokoXXX%20C%3AXXXbackslashXXXx ";
            Assert.Contains(search, browserLogWith(search));
        }

        [Fact]
        public void QuickSearchWindowTogglesHidesOnCloseAndFadesWhenLeft()
        {
            server.drives.Add(user);
            start();
            MenuItem item = get<MenuItem>("menuItemShowQuickSearch");
            ui(() => item.PerformClick());
            Assert.False(form.Visible);
            Assert.False(item.Checked);
            ui(() => item.PerformClick());
            Assert.True(form.Visible);
            Assert.True(item.Checked);

            // Closing only hides the window and unchecks its menu item.
            ui(() => form.Close());
            Assert.False(form.IsDisposed);
            Assert.False(form.Visible);
            Assert.False(item.Checked);

            call("WinClientEAForm_Deactivate", null, EventArgs.Empty);
            // Leaving the window fades it to 0.75 opacity, and activating it brings it back to 1.
            Assert.Equal(0.75, form.Opacity);
            call("WinClientEAForm_Activated", null, EventArgs.Empty);
            Assert.Equal(1, form.Opacity);
        }

        [Fact]
        public void DisconnectAndConnectFromTheMenu()
        {
            server.drives.Add(user);
            start();
            // Logging off ends the session on the server, stops polling and shows the manual login
            // entry.
            click("Abmelden");
            Assert.False(server.sessions.ContainsKey(user));
            Assert.False(get<bool>("connected"));
            Assert.False(form.Visible);
            Assert.False(get<Timer>("checkEATimer").Enabled);
            Assert.Equal("Nicht verbunden", get<NotifyIcon>("trayIconEA").Text);
            Assert.True(get<MenuItem>("menuItemConnectManu").Visible);

            click("Anmelden");
            Assert.True(get<bool>("connected"));
            Assert.True(server.sessions.ContainsKey(user));
            Assert.True(form.Visible);
            Assert.Equal(9, get<ContextMenu>("contextMenu").MenuItems.Count);
        }

        [Fact]
        public void ManualLoginConnectsWithoutWaitingForDrives()
        {
            start();
            click("Manuell anmelden");
            Assert.True(get<bool>("connected"));
            // False records a session not started from a drive, and no drive wait is left running.
            Assert.False(server.sessions[user]);
            Assert.False(get<Timer>("waitForDriveTimer").Enabled);
            Assert.False(get<MenuItem>("menuItemConnectManu").Visible);
            Assert.True(get<bool>("waitForDrive"));
        }

        [Fact]
        public void ExitShutsDownTheSessionRemovesTheIconAndEndsTheProgram()
        {
            server.drives.Add(user);
            start();
            // The loop count before exit. It must grow within about five seconds, as the program's
            // exit ends the UI thread's message loop.
            int ended = loopsEnded;
            click("Beenden");
            Assert.False(server.sessions.ContainsKey(user));
            Assert.True(form.IsDisposed);
            for (int i = 0; i < 50 && loopsEnded == ended; i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(loopsEnded > ended);
        }

        [Fact]
        public void MailClientPromptAtStartMakesTheProgramTheMailHandler()
        {
            setMailHandler("othermail \"%1\"");
            // Armed before start, because the prompt comes up while ui waits for the form's
            // constructor, and the box's own loop still runs this timer.
            Queue<string> answers = answer("Yes");
            start();
            Assert.Empty(answers);
            using (RegistryKey key = Registry.ClassesRoot.OpenSubKey("mailto\\shell\\open\\command"))
            {
                // Yes makes the program the handler: StartBrowserClient.exe in the install
                // folder's winclient folder, opening a new mail with the address in place of %1.
                Assert.Equal("\"" + new ClientExecuteUtilsClass().getInstallPath() + "\\winclient\\StartBrowserClient.exe\" \"parameter.new.Mail\" \"attribute(toAddress)=%1\"",
                        key.GetValue(""));
            }
        }

        [Fact]
        public void EndOfSessionStopsTimersAndIconAndLetsTheWindowClose()
        {
            server.drives.Add(user);
            start();
            balloon();
            // Sends the form this window message through its own WndProc, as the system would.
            ui(() => typeof(velrito.winclient.WinClientEA.WinClientEAForm).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(form, new object[] { Message.Create(form.Handle, 0x0011, IntPtr.Zero, IntPtr.Zero) }));
            addMessage("False");
            poll();
            // Afterwards polling shows no balloon and marks nothing read, and the tray text stays
            // as it was.
            Assert.Equal(": ", balloon());
            Assert.True(server.unread.ContainsKey(user));
            Assert.Equal("Verbunden mit velrito core", get<NotifyIcon>("trayIconEA").Text);

            ui(() => form.Close());
            // After that message, Close disposes the form instead of hiding it.
            Assert.True(form.IsDisposed);
        }

        [Fact]
        public void LeftoverBrowserClientsAreEndedOnEveryChangeOfState()
        {
            Process leftover = Process.Start(Path.Combine(appPath, "WindowsBrowserClient.exe"), "leftover");
            server.drives.Add(user);
            start();
            // A browser client left from before must be ended within five seconds of the start.
            Assert.True(leftover.WaitForExit(5000));

            click("Eigene Dateien");
            // Waits until the new browser client has logged its start, so it is running when the
            // state changes.
            browserLogWith("MyFiles");
            click("Abmelden");
            Assert.Empty(Process.GetProcessesByName("WindowsBrowserClient"));
        }
    }
}
