/*
 * Drives the client form through inherited helpers that start it, read and set its private members
 * by name, invoke its handlers and queue dialog answers, then checks the state it ends in. The
 * tests cover connection errors, the search requests written for the browser client, the mail
 * client prompt and a server text call. The "form" collection keeps xUnit from running them in
 * parallel with other tests in that collection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using velrito.winclient.ClientExecuteUtils;
using velrito.winclient.WinClientEA;
using Xunit;
using Timer = System.Windows.Forms.Timer;

namespace velrito.winclient.Tests
{
    /// <summary>The branches and error paths that the jobs rest on.</summary>
    [Collection("form")]
    public class RuleTests : Harness
    {
        [Fact]
        public void AnUnreachableServerAtStartGivesTheErrorStateInBuiltInTexts()
        {
            // The server is stopped before start, so the first connection attempt fails.
            server.Stop();
            start();
            Assert.False(get<bool>("connected"));
            Assert.Equal("Verbindungsfehler", get<NotifyIcon>("trayIconEA").Text);
            Assert.Equal("Anmelden", get<MenuItem>("menuItemConnectDisconnect").Text);
            Assert.Equal("Schnellsuche", form.Text);
            Assert.False(form.Visible);
            Assert.False(get<Timer>("waitForDriveTimer").Enabled);
            Assert.Equal(4, get<ContextMenu>("contextMenu").MenuItems.Count);
        }

        [Fact]
        public void QuickSearchTakesTheTextAsItIsWithoutTemplateAndFillsEveryPlaceholder()
        {
            server.drives.Add(user);
            start();
            ui(() => get<TextBox>("searchText").Text = "a&b");
            call("searchButton_Click", null, EventArgs.Empty);
            // The text goes out with no template, and only the ampersand is encoded: "a&b" becomes
            // "a%26b".
            string raw = "parameter.search.OpenSearch&p=query||a%26b ";
            Assert.Contains(raw, browserLogWith(raw));

            ui(() => get<ComboBox>("comboBoxSearchItem").Text = "E-Mails");
            call("comboBoxSearchItem_KeyDown", null, new KeyEventArgs(Keys.Return));
            // The E-Mails template puts the text in twice, giving "type:mail subject:a&b OR
            // body:a&b" before encoding.
            string filled = "parameter.search.OpenSearch&p=query||type%3Amail%20subject%3Aa%26b%20OR%20body%3Aa%26b ";
            Assert.Contains(filled, browserLogWith(filled));

            // a placeholder in the text itself is searched as it is, once
            ui(() => get<TextBox>("searchText").Text = "${query}");
            // beside the UI thread, which a search that does not end would hold for the rest of the run
            Thread search = new Thread(() => typeof(WinClientEAForm).GetMethod("searchButton_Click", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(form, new object[] { null, EventArgs.Empty }));
            // The search runs on its own thread with a five-second limit. It is aborted if still
            // running, so a search that never ends cannot hold the run before the assertion fails.
            search.Start();
            bool ended = search.Join(5000);
            if (!ended)
            {
                search.Abort();
            }
            Assert.True(ended);
            // The combo box still holds E-Mails, so the template applies. "${query}" appears in
            // both places as the encoded literal "%24%7Bquery%7D" and is not filled again.
            string once = "parameter.search.OpenSearch&p=query||type%3Amail%20subject%3A%24%7Bquery%7D%20OR%20body%3A%24%7Bquery%7D ";
            Assert.Contains(once, browserLogWith(once));
        }

        [Fact]
        public void ABrowserClientThatCannotStartGivesTheErrorState()
        {
            server.drives.Add(user);
            start();
            string program = Path.Combine(appPath, "WindowsBrowserClient.exe");
            // Renaming the executable makes the browser client fail to start. The finally block
            // restores it for later tests even if the click throws.
            File.Move(program, program + ".away");
            try
            {
                click("Eigene Dateien");
            }
            finally
            {
                File.Move(program + ".away", program);
            }
            Assert.False(get<bool>("connected"));
            Assert.Equal("Verbindungsfehler", get<NotifyIcon>("trayIconEA").Text);
        }

        [Fact]
        public void MailClientPromptAnsweredNoTwiceIsNotShownAgain()
        {
            setMailHandler("othermail \"%1\"");
            string[] before = Directory.GetFiles(appPath);
            // Both No answers must be used, so the prompt is shown twice during one start.
            Queue<string> answers = answer("No", "No");
            start();
            Assert.Empty(answers);
            // The only file that start added to the application folder is taken as the marker.
            string[] marker = Directory.GetFiles(appPath).Except(before).ToArray();
            try
            {
                Assert.Single(marker);
                ui(() => form.Dispose());
                // A single Yes answer is queued, and it stays in the queue unless a prompt is
                // shown on the second start.
                answers = answer("Yes");
                start();
                Assert.Single(answers);
                answers.Clear();
                using (RegistryKey key = Registry.ClassesRoot.OpenSubKey("mailto\\shell\\open\\command"))
                {
                    // The registry mail handler is still the one set before the test.
                    Assert.Equal("othermail \"%1\"", key.GetValue(""));
                }
            }
            finally
            {
                // Deleting the marker lets later tests see the prompt again.
                foreach (string file in marker)
                {
                    File.Delete(file);
                }
            }
        }

        [Fact]
        public void AServerCallKeepsAListOfOneItemAList()
        {
            Hashtable parameters = new Hashtable();
            parameters.Add("userName", user);
            parameters.Add("textKeys", new[] { "velrito.winclient.trayicon.menu.Exit" });
            Hashtable reply = new ClientExecuteUtilsClass().callClientExecuteFunction(parameters, "system:getText");
            // A request for one key still gets back an array with one text, not a single string.
            Assert.Equal(new[] { "Beenden" }, reply["texts"]);
        }
    }
}
