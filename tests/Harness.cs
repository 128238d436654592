using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using velrito.stubs;
using velrito.winclient.ClientExecuteUtils;
using velrito.winclient.WinClientEA;

namespace velrito.winclient.Tests
{
    /// <summary>
    /// Runs each test's form on one UI thread, as Main runs it, against the stand-in server of
    /// stubs/ at the address that the program's configuration file names.
    /// </summary>
    public abstract class Harness : IDisposable
    {
        protected static readonly string appPath = ClientExecuteUtilsClass.getAppPath();
        protected static readonly string browserLog = Path.Combine(appPath, "WindowsBrowserClient.log");
        protected static readonly string user = ClientExecuteUtilsClass.getUserName();
        protected static readonly int port = new Uri(ConfigurationManager.OpenExeConfiguration(Path.Combine(appPath, "WinClientEA.exe"))
                .AppSettings.Settings["serverUrl"].Value).Port;
        /// <summary>
        /// Control.Invoke runs on the thread that created the control's handle, so this control
        /// ties ui to the loop thread.
        /// </summary>
        private static Control uiThread;
        /// <summary>
        /// Incremented on the UI thread and read by tests on theirs, to see that the program's exit
        /// ended a loop.
        /// </summary>
        protected static int loopsEnded;

        protected CoreServer server;
        protected WinClientEAForm form;

        static Harness()
        {
            ManualResetEvent ready = new ManualResetEvent(false);
            Control invoker = null;
            Thread thread = new Thread(() =>
            {
                invoker = new Control();
                // Forces the handle to exist on this thread before the waiting constructor goes
                // on.
                invoker.CreateControl();
                ready.Set();
                // the thread must not end: each form's KillerThread ends the process then
                while (true)
                {
                    // With no form, Run only returns when the program exits, and the loop then
                    // starts a fresh one for the next test.
                    Application.Run();
                    loopsEnded++;
                }
            });
            thread.IsBackground = true;
            // Windows Forms controls need a single-threaded apartment.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.WaitOne();
            uiThread = invoker;
        }

        protected Harness()
        {
            setMailHandler("\"StartBrowserClient.exe\"");
            // So browserLogWith sees only the starts made by this test.
            File.Delete(browserLog);
            // HttpListener.Start throws if the prefix is still taken, so the previous test's
            // Dispose must already have stopped its server.
            server = new CoreServer(port, Path.Combine(appPath, "data"));
        }

        public void Dispose()
        {
            if (form != null)
            {
                // the balloons' own icon too, as at the program's end: one left over hangs the
                // end of the test run under Mono
                ui(() =>
                {
                    // Disposal happens on the UI thread, which owns these controls.
                    form.Dispose();
                    if (get<CustomNotifyIcon>("bubble") != null)
                    {
                        typeof(CustomNotifyIcon).GetMethod("dispose", BindingFlags.NonPublic | BindingFlags.Instance)
                                .Invoke(get<CustomNotifyIcon>("bubble"), new object[] { null, EventArgs.Empty });
                    }
                    // and the balloons still open
                    foreach (Form open in new ArrayList(Application.OpenForms))
                    {
                        open.Dispose();
                    }
                });
            }
            server.Stop();
            foreach (var process in System.Diagnostics.Process.GetProcessesByName("WindowsBrowserClient"))
            {
                process.Kill();
            }
        }

        protected static void setMailHandler(string command)
        {
            using (RegistryKey key = Registry.ClassesRoot.CreateSubKey("mailto\\shell\\open\\command"))
            {
                // The empty name sets the key's default value, which holds the command.
                key.SetValue("", command);
            }
        }

        protected static void ui(Action action)
        {
            uiThread.Invoke(action);
        }

        /// <summary>Makes the form as Main makes it.</summary>
        protected void start()
        {
            ui(() => form = new WinClientEAForm());
        }

        /// <summary>
        /// Arms a timer on the UI thread that presses the given buttons of the message boxes that
        /// come up, in order; returns the list of the answers still to give.
        /// </summary>
        protected static Queue<string> answer(params string[] buttons)
        {
            // Shared with the caller, who sees it shrink as buttons are pressed.
            Queue<string> answers = new Queue<string>(buttons);
            ui(() =>
            {
                System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
                timer.Interval = 100;
                timer.Tick += (sender, e) =>
                {
                    // Stops the timer once nothing is left, though this tick still runs to its
                    // end.
                    if (answers.Count == 0)
                    {
                        timer.Stop();
                    }
                    foreach (Form open in new ArrayList(Application.OpenForms))
                    {
                        foreach (Control control in open.Controls)
                        {
                            // Only a form whose type is named MessageBoxForm counts, and a button
                            // matches by its text, so answer("Yes") presses the one labelled Yes.
                            if (open.GetType().Name == "MessageBoxForm" && answers.Count > 0 && control.Text == answers.Peek())
                            {
                                answers.Dequeue();
                                ((Button)control).PerformClick();
                                // One press per tick, so each later answer waits for the next box.
                                return;
                            }
                        }
                    }
                };
                timer.Start();
            });
            return answers;
        }

        /// <summary>The title and text of the last balloon, which are then cleared.</summary>
        protected string balloon()
        {
            NotifyIcon icon = bubbleIcon();
            string shown = icon.BalloonTipTitle + ": " + icon.BalloonTipText;
            // Cleared so that a later call with no new balloon returns ": ", which tests use to
            // prove nothing was shown.
            icon.BalloonTipTitle = icon.BalloonTipText = "";
            return shown;
        }

        private NotifyIcon bubbleIcon()
        {
            return (NotifyIcon)typeof(CustomNotifyIcon).GetField("notifyIcon", BindingFlags.NonPublic | BindingFlags.Instance)
                    .GetValue(get<CustomNotifyIcon>("bubble"));
        }

        /// <summary>What the browser clients were started with, once it holds the text.</summary>
        protected static string browserLogWith(string text)
        {
            string log = "";
            // Up to 50 reads 100 ms apart, about five seconds. The last read is returned even
            // without the text, so the caller's Assert.Contains fails with the log shown.
            for (int i = 0; i < 50 && !log.Contains(text); i++)
            {
                Thread.Sleep(100);
                log = File.Exists(browserLog) ? File.ReadAllText(browserLog) : "";
            }
            return log;
        }

        protected MenuItem menuItem(string text)
        {
            return findMenuItem(get<ContextMenu>("contextMenu").MenuItems, text);
        }

        private static MenuItem findMenuItem(Menu.MenuItemCollection items, string text)
        {
            foreach (MenuItem item in items)
            {
                // Depth first: the first item with the text, at any level, wins, and null means
                // absent.
                MenuItem found = item.Text == text ? item : findMenuItem(item.MenuItems, text);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        protected void click(string menuText)
        {
            ui(() => menuItem(menuText).PerformClick());
        }

        protected T get<T>(string field)
        {
            // Reads on the calling thread without ui.
            return (T)typeof(WinClientEAForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        protected void poll()
        {
            // Calls the timer's handler at once, so tests need not wait for its interval.
            call("checkEATimer_Tick", null, EventArgs.Empty);
        }

        protected void call(string method, params object[] args)
        {
            ui(() => typeof(WinClientEAForm).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, args));
        }
    }
}
