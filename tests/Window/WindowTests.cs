/*
 * Runs the program against a local notification server and checks its window, tray icon, login
 * storage, polling, navigation rules and state file. Api records every request body in a queue
 * that tests drain with Next, and Fake forces one fixed reply. Started writes a stored login,
 * points SYBEVIK_API at Api, starts the program, consumes its first request and waits until
 * polling stops. All tests share that one running program and state file. The ByName orderer
 * therefore lets later tests build on earlier ones: Job06 stores the pw login, the Job07 tests
 * poll with it, and Last quits.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using NotifyApi;
using Xunit;
using static ObsaVan.Tests.App;

namespace ObsaVan.Tests
{
    // The notification function's stand-in as the program's SYBEVIK_API. It keeps what it is asked,
    // and answers with Fake where that is set.
    public class Api : NotifyServer
    {
        public static readonly int Port = FreePort();
        public readonly BlockingCollection<string> Requests = new();
        public (int, string)? Fake;

        public Api() : base(Port, "pw") { }

        static int FreePort()
        {
            // Port 0 lets the system choose a free loopback port, which is then released for
            // NotifyServer to bind.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            var port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            return port;
        }

        protected override (int Status, string Json) Reply(string request)
        {
            Requests.Add(request);
            // While Fake is set, every request gets that status and body, whatever it asks.
            return Fake ?? base.Reply(request);
        }

        public JsonElement Next()
        {
            // Waits up to ten seconds, so a missing request fails the test rather than hanging it.
            Assert.True(Requests.TryTake(out var r, 10000), "no request");
            return JsonDocument.Parse(r).RootElement;
        }
    }

    // The program as a user starts it, with a login stored by an earlier run.
    public class Started
    {
        public static readonly Api Api = new();
        public static JsonElement First;

        public Started()
        {
            Directory.CreateDirectory(Data);
            // Job12 checks that the program's first request carried this Auth "old" and Since 7.
            File.WriteAllText(StateFile, "{\"Auth\":\"old\",\"Since\":7}");
            Environment.SetEnvironmentVariable("SYBEVIK_API", $"http://127.0.0.1:{Api.Port}/");
            Start();
            // Taking the startup request here keeps it out of the queue the tests read with Next.
            First = Api.Next();
            Until(() => !Get<bool>(Window, "polling"));
        }
    }

    [TestCaseOrderer("ObsaVan.Tests.ByName", "Window")]
    public class WindowTests : IClassFixture<Started>
    {
        static Api Api => Started.Api;
        static WebView2 Web => Get<WebView2>(Window, "web");
        static CoreWebView2 Core => Web.CoreWebView2;
        static string Stored => File.ReadAllText(StateFile);

        /// <summary>
        /// Gives "title|text" of the newest balloon, or null when none has been shown.
        /// </summary>
        static string Balloon() => Ui(() =>
            Forms("BalloonWindow").Select(b => Get<string>(b, "title") + "|" + b.Text).LastOrDefault());

        static void Post(object message) => Ui(() => Core.PostMessageFromPage(message));

        /// <summary>
        /// Poll is reached by reflection on the UI thread, and its Task is awaited from the test
        /// thread.
        /// </summary>
        static Task Poll() => Ui(() => (Task)Call(Window, "Poll"));

        static void PollOnce()
        {
            var poll = Poll();
            Until(() => poll.IsCompleted);
        }

        [Fact]
        public void Job01_StartOpensWindowThenBrowser()
        {
            // The window is shown before the browser exists, so the test waits for CoreWebView2
            // first.
            Until(() => Core != null);
            Assert.True(Window.Visible);
            Assert.Equal(new Size(480, 900), Window.ClientSize);
            Assert.Equal(new Size(380, 600), Window.MinimumSize);
            Assert.False(Core.Settings.AreDevToolsEnabled);
            Assert.False(Core.Settings.IsStatusBarEnabled);
            Assert.Matches("^Mozilla/.* ObsaVanApp/1.2$", Core.Settings.UserAgent);
            Assert.Equal("https://calendar.example/admin/", Web.Source.AbsoluteUri);
        }

        [Fact]
        public void Job03_SecondLaunchShowsTheRunningWindow()
        {
            Ui(Window.Hide);
            // A second Main call stands for a second launch, which must bring back the hidden
            // running window.
            Main();
            Until(() => Window.Visible);
        }

        [Fact]
        public void Job04_TrayIconShowsWindow()
        {
            Ui(Window.Hide);
            Ui(() => ClickIcon(MouseButtons.Right));
            Assert.False(Window.Visible);
            Ui(() => ClickIcon(MouseButtons.Left));
            Assert.True(Window.Visible);
            Ui(Window.Hide);
            Ui(() => TrayIcon.ContextMenuStrip.Items[0].PerformClick());
            Assert.True(Window.Visible);
        }

        [Fact]
        public void Job05_CloseHidesToTrayWithOneHint()
        {
            Ui(Window.Close);
            Assert.False(Window.Visible);
            Assert.False(Window.IsDisposed);
            Assert.StartsWith("Sybevik Base|Календарь работает у часов", Balloon());
            Assert.Contains("\"Hinted\":true", Stored);
            var hint = Ui(() => Forms("BalloonWindow").Last());
            Ui(Window.Show);
            Ui(Window.Close);
            // Closing a second time adds no balloon, because Hinted was stored after the first
            // hint.
            Assert.Same(hint, Ui(() => Forms("BalloonWindow").Last()));
        }

        [Fact]
        public void Job06_LoginFromPageIsStoredAndPolledOnce()
        {
            Post("{\"auth\":\"pw\"}");
            var r = Api.Next();
            Assert.Equal("pw", r.GetProperty("pw").GetString());
            Assert.False(r.TryGetProperty("since", out _));
            // After login, Since restarts at 0 in the stored state.
            Until(() => Stored.StartsWith("{\"Auth\":\"pw\",\"Since\":0,"));
            var stored = Stored;
            // None of these may log in again or change the store: the same login twice, a message
            // without auth, text that is not JSON, and a non-string message.
            foreach (var message in new object[] { "{\"auth\":\"pw\"}", "{\"user\":\"x\"}", "not json", 42 })
                Post(message);
            // Any request still arriving must be an ordinary poll carrying since, not a second
            // login.
            while (Api.Requests.TryTake(out var sent, 1000))
                Assert.Contains("since", sent);
            Assert.Equal(stored, Stored);
        }

        [Fact]
        public void Job07_BalloonsShowNewNotifications()
        {
            Api.Add("Запись 1", "Иван, 10:00");
            Api.Add("Запись 2", "Пётр, 11:00");
            var poll = Poll();
            // The poll sends the Since 0 stored by Job06.
            Assert.Equal(0, Api.Next().GetProperty("since").GetInt64());
            var shown = new List<string>();
            while (!poll.IsCompleted)
            {
                if (Balloon() is string b && !shown.Contains(b)) shown.Add(b);
                System.Threading.Thread.Sleep(100);
            }
            Assert.Equal(new[] { "Запись 1|Иван, 10:00", "Запись 2|Пётр, 11:00" }, shown.Where(b => b.StartsWith("Запись")));
            // After the two new items, Since becomes 2.
            Assert.StartsWith("{\"Auth\":\"pw\",\"Since\":2,", Stored);
        }

        [Fact]
        public void Job07_FailedRepliesChangeNothing()
        {
            var stored = Stored;
            // Both an empty list with status 200 and an error status of 500 must leave the stored
            // state untouched.
            foreach (var fake in new[] { (200, "{\"items\":[]}"), (500, "{\"n\":9}") })
            {
                Api.Fake = fake;
                PollOnce();
                // Drains this poll's request so it does not reach the next test.
                Api.Next();
                Assert.Equal(stored, Stored);
            }
            Api.Fake = null;
        }

        [Fact]
        public void Job07_ForbiddenClearsLoginAndStopsPolling()
        {
            Post("{\"auth\":\"wrong\"}");
            Assert.Equal("wrong", Api.Next().GetProperty("pw").GetString());
            // The rejected login is cleared to empty Auth and null Since.
            Until(() => Stored.StartsWith("{\"Auth\":\"\",\"Since\":null,"));
            PollOnce();
            // With no login stored, a poll sends nothing within half a second.
            Assert.False(Api.Requests.TryTake(out _, 500));
        }

        [Fact]
        public void Job08_BalloonClickOpensFeed()
        {
            Ui(Window.Hide);
            Ui(() => Call(TrayIcon, "OnBalloonTipClicked", EventArgs.Empty));
            Assert.True(Window.Visible);
            // The stub keeps the last script, which shows the feed was asked to open.
            Assert.Contains("getElementById('mFeed')", Core.LastScript);
        }

        [Fact]
        public void Job09_OtherAddressesLeaveTheWindow()
        {
            var cancelled = new Dictionary<string, bool>();
            var handled = false;
            Ui(() =>
            {
                // NavigationStarting runs synchronously inside Navigate, and for about: the fetch
                // finishes at once, so both dictionaries are filled before Ui returns.
                Core.NavigationStarting += (_, a) => cancelled[a.Uri] = a.Cancel;
                Core.NewWindowRequested += (_, a) => handled = a.Handled;
                foreach (var uri in new[] { "about:blank", "https://example.org/", "http://calendar.example/admin/", "https://calendar.example.org/" })
                    Core.Navigate(uri);
                Core.OpenWindowFromPage("https://calendar.example/admin/");
            });
            // Only about:blank is allowed; plain http, another host and a longer host name are all
            // cancelled.
            Assert.Equal(new[] { false, true, true, true }, cancelled.Values);
            Assert.True(handled);
            // Cancelled navigations never set Source, so it stays at the allowed about:blank.
            Assert.Equal("about:blank", Core.Source);
            foreach (var uri in new[] { "https://x.org/", "http://x.org/", "mailto:a@x.org", "tel:+4712345678" })
                Assert.True((bool)Call(Window, "IsExternalLink", uri), uri);
            foreach (var uri in new[] { "javascript:alert(1)", "x.org" })
                Assert.False((bool)Call(Window, "IsExternalLink", uri), uri);
        }

        [Fact]
        public void Job10_FailedLoadShowsOfflinePage()
        {
            Ui(() => Core.Navigate("about:blank"));
            // The uppercase host is let through, but the fetch fails, so the window puts an
            // offline page in place; as a data address it must be unescaped to read.
            Ui(() => Core.Navigate("https://CALENDAR.example/admin/"));
            Until(() => Uri.UnescapeDataString(Core.Source).Contains("Нет интернета"));
            Assert.Contains("ПОВТОРИТЬ", Uri.UnescapeDataString(Core.Source));
        }

        [Fact]
        public void Job12_StateReadAtStartBrokenFileEmptyWriteFailureIgnored()
        {
            Assert.Equal("old", Started.First.GetProperty("pw").GetString());
            Assert.Equal(7, Started.First.GetProperty("since").GetInt64());
            var state = Call(Program, "LoadState");
            File.WriteAllText(StateFile, "{\"Auth\":");
            // A truncated file loads as the default state instead of throwing.
            Assert.Equal("{\"Auth\":\"\",\"Since\":null,\"Hinted\":false}", JsonSerializer.Serialize(Call(Program, "LoadState")));
            File.Delete(StateFile);
            // A directory at the state file's path makes writing fail, and Save must still return
            // without an exception.
            Directory.CreateDirectory(StateFile);
            Call(Program, "Save", state);
        }

        [Fact]
        public void Last_ExitQuitsAndTakesIconAway()
        {
            var icon = TrayIcon;
            // The second menu item exits the program, and the UI thread must end within ten
            // seconds.
            Ui(() => icon.ContextMenuStrip.Items[1].PerformClick());
            Assert.True(UiThread.Join(10000));
            Assert.False(icon.Visible);
        }
    }
}
