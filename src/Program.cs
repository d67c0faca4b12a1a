/*
 * Hosts a web calendar in a WebView2 window that lives in the tray, and shows notification
 * balloons from a polled HTTP endpoint. Main uses a named event both to detect a running instance
 * and to wake it, so a second launch only signals and exits. MainForm owns the tray icon, two
 * timers, the browser and the persisted PushState. The page posts an auth value as a web message;
 * it is saved and triggers Poll. Poll sends that value plus a cursor, stores the returned cursor
 * and shows each returned item as a balloon.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ObsaVan
{
    internal static class Program
    {
        /// <summary>
        /// Start page of the browser; NavigationStarting keeps only addresses under this host
        /// inside the window.
        /// </summary>
        private const string Url = "https://calendar.example/admin/";
        private const string Title = "Sybevik Base";

        [STAThread]
        private static void Main(string[] args)
        {
            // --tray — старт при входе в Windows
            bool fromStartup = Array.IndexOf(args, "--tray") >= 0;
            // Auto-reset named event: created is true only in the process that made it first, and
            // the same handle later carries the wake-up signal.
            var show = new EventWaitHandle(false, EventResetMode.AutoReset, "ObsaVan.Show", out bool created);
            if (!created)
            {
                // Releases the running instance's registered wait, whose callback calls ShowWindow
                // there; this process exits without a window.
                show.Set();
                return;
            }
            ApplicationConfiguration.Initialize();
            // Data has to exist before Save writes StateFile into it and before WebView2 uses it
            // as its profile folder.
            Directory.CreateDirectory(Data);
            Application.Run(new MainForm(fromStartup, show));
        }

        // ----- опрос уведомлений -----
        static readonly string Api = Environment.GetEnvironmentVariable("SYBEVIK_API")
                                     ?? "https://functions.yandexcloud.net/FUNCTION_ID";
        /// <summary>
        /// SYBEVIK_DATA moves both the state file and the WebView2 profile.
        /// </summary>
        static readonly string Data = Environment.GetEnvironmentVariable("SYBEVIK_DATA")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObsaVan");
        /// <summary>
        /// Holds PushState as JSON; read once when MainForm is constructed and rewritten by every
        /// Save.
        /// </summary>
        static readonly string StateFile = Path.Combine(Data, "push.json");
        /// <summary>
        /// Save writes under this one lock, so two writes never overlap in the file.
        /// </summary>
        static readonly object Lock = new();

        /// <summary>
        /// Auth empty means Poll does nothing; Since null means the next request carries no cursor;
        /// Hinted records that the close-to-tray balloon was already shown.
        /// </summary>
        class PushState
        {
            public string Auth { get; set; } = "";
            public long? Since { get; set; }
            public bool Hinted { get; set; }
        }

        static PushState LoadState()
        {
            // A missing file, bad JSON or a literal null all give a default state, so a first run
            // starts with no auth and no cursor.
            try { return JsonSerializer.Deserialize<PushState>(File.ReadAllText(StateFile)) ?? new PushState(); }
            catch { return new PushState(); }
        }

        static void Save(PushState s)
        {
            lock (Lock)
            {
                // Write errors are dropped; the in-memory state stays current and the next Save
                // tries again.
                try { File.WriteAllText(StateFile, JsonSerializer.Serialize(s)); } catch { }
            }
        }

        // ----- окно + трей -----
        class MainForm : Form
        {
            /// <summary>
            /// Shown with NavigateToString after a failed navigation; its button navigates back to
            /// the calendar address.
            /// </summary>
            const string Offline = @"<!doctype html><meta charset=utf-8><body style='margin:0;background:#0a0a0a;color:#f3f3f3;font:16px/1.5 Segoe UI,sans-serif;display:flex;align-items:center;justify-content:center;height:100vh;text-align:center'><div style='padding:24px'><div style='font-size:44px'>&#128225;</div><h2 style='margin:8px 0'>Нет интернета</h2><p style='color:#a1a1a1'>Календарь загрузится, когда появится связь.</p><button onclick=""location.href='https://calendar.example/admin/'"" style='margin-top:12px;background:#ff3a1d;color:#fff;border:0;border-radius:2px;padding:14px 28px;font:700 15px Segoe UI,sans-serif;letter-spacing:.06em;cursor:pointer'>ПОВТОРИТЬ</button></div>";
            readonly WebView2 web = new() { Dock = DockStyle.Fill, DefaultBackgroundColor = Color.FromArgb(10, 10, 10) };
            readonly NotifyIcon icon = new();
            /// <summary>
            /// Regular poll every 60000 ms, one minute.
            /// </summary>
            readonly System.Windows.Forms.Timer timer = new() { Interval = 60000 };
            /// <summary>
            /// A request longer than 20 seconds throws, and Poll's catch turns that into a skipped
            /// round.
            /// </summary>
            readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(20) };
            PushState st = LoadState();
            /// <summary>
            /// quitting lets FormClosing tell a real exit from close-to-tray; polling stops a tick
            /// or web message from starting a second Poll while one is still awaiting.
            /// </summary>
            bool quitting, polling;
            /// <summary>
            /// Set before the first await, so a second EnsureWeb call from Shown, SetVisibleCore or
            /// ShowWindow returns at once.
            /// </summary>
            bool webStarted;
            readonly bool startHidden;

            public MainForm(bool tray, EventWaitHandle show)
            {
                // Read by SetVisibleCore only while the handle does not exist yet, so it affects
                // the first show only.
                startHidden = tray;
                Text = Title;
                BackColor = Color.FromArgb(10, 10, 10);
                ClientSize = new Size(480, 900);
                MinimumSize = new Size(380, 600);
                StartPosition = FormStartPosition.CenterScreen;
                try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
                Controls.Add(web);

                // Falls back to the system icon when the executable's icon could not be taken.
                icon.Icon = Icon ?? SystemIcons.Application;
                icon.Text = Title;
                icon.Visible = true;
                var menu = new ContextMenuStrip();
                menu.Items.Add("Открыть календарь", null, (_, _) => ShowWindow());
                // quitting is set before Close so FormClosing lets this close through instead of
                // hiding the window.
                menu.Items.Add("Выход", null, (_, _) => { quitting = true; Close(); });
                icon.ContextMenuStrip = menu;
                icon.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) ShowWindow(); };
                // Clicking a notification balloon shows the window and then clicks the page's feed
                // button.
                icon.BalloonTipClicked += (_, _) => { ShowWindow(); OpenFeed(); };

                // Повторный запуск будит уже работающий экземпляр
                ThreadPool.RegisterWaitForSingleObject(show, (_, _) => BeginInvoke(new Action(ShowWindow)), null, Timeout.Infinite, false);

                // Besides the one-minute timer, a one-shot 3-second timer makes the first poll
                // soon after start; it stops and disposes itself on its first tick.
                timer.Tick += async (_, _) => await Poll();
                timer.Start();
                var first = new System.Windows.Forms.Timer { Interval = 3000 };
                first.Tick += async (_, _) => { first.Stop(); first.Dispose(); await Poll(); };
                first.Start();
                // Сначала само окно, потом WebView2: запуск браузера
                // занимает несколько секунд, а окно появляется сразу
                Shown += async (_, _) => await EnsureWeb();

                FormClosing += (_, e) =>
                {
                    // Only a user close while not quitting is turned into hiding; the Exit item,
                    // the missing-runtime path and closes with other reasons end the app.
                    if (!quitting && e.CloseReason == CloseReason.UserClosing)
                    {
                        // закрытие — в трей, календарь работает у часов
                        e.Cancel = true;
                        Hide();
                        // Hinted is persisted, so this balloon appears once across all runs, not
                        // once per run.
                        if (!st.Hinted)
                        {
                            st.Hinted = true;
                            Save(st);
                            icon.ShowBalloonTip(5000, Title,
                                "Календарь работает у часов и пришлёт уведомление о новой записи. Выход — правой кнопкой по значку.",
                                ToolTipIcon.Info);
                        }
                    }
                };
                // Removes the tray icon as soon as the form has really closed.
                FormClosed += (_, _) =>
                {
                    icon.Visible = false;
                    icon.Dispose();
                };
            }

            // Старт с --tray сразу прячет окно, оставшись в трее
            protected override void SetVisibleCore(bool value)
            {
                // On the first show with --tray the handle is still created, so BeginInvoke from
                // the wake-up wait works, but visibility is forced to false and the browser is not
                // started.
                if (startHidden && !IsHandleCreated)
                {
                    CreateHandle();
                    value = false;
                }
                base.SetVisibleCore(value);
                // Браузер поднимаем только когда окно показали: в трее
                // (старт с Windows) он занимает память и не нужен
                if (value) _ = EnsureWeb();
            }

            void ShowWindow()
            {
                Show();
                if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
                // TopMost вытаскивает окно поверх, когда значок в скрытых иконках
                TopMost = true;
                TopMost = false;
                BringToFront();
                Activate();
                _ = EnsureWeb();
            }

            // Всплывашка открывает ленту
            void OpenFeed() => web.CoreWebView2?.ExecuteScriptAsync(
                "(function(){var b=document.getElementById('mFeed');if(b)b.click()})()");

            /// <summary>
            /// Builds a WebView2 environment with Data as its profile, attaches it, sets settings
            /// and handlers, then loads Url; setting Source last means every handler is in place
            /// for the first navigation.
            /// </summary>
            async Task EnsureWeb()
            {
                if (webStarted || web.CoreWebView2 is not null) return;
                webStarted = true;
                try
                {
                    var env = await CoreWebView2Environment.CreateAsync(userDataFolder: Data);
                    await web.EnsureCoreWebView2Async(env);
                }
                catch (WebView2RuntimeNotFoundException)
                {
                    // Without the runtime the app cannot work: it opens the download page and
                    // exits, quitting being set so FormClosing does not hide instead.
                    MessageBox.Show("Нужен компонент Microsoft Edge WebView2. Сейчас откроется страница загрузки.", Title);
                    Open("https://go.microsoft.com/fwlink/p/?LinkId=2124703");
                    quitting = true;
                    Close();
                    return;
                }
                var cw = web.CoreWebView2;
                cw.Settings.AreDevToolsEnabled = false;
                cw.Settings.IsStatusBarEnabled = false;
                // Appends a marker to the current user agent instead of replacing it.
                cw.Settings.UserAgent += " ObsaVanApp/1.2";

                // Requests for a new window never open one; Open hands the address to the system
                // only if it is an external link.
                cw.NewWindowRequested += (_, a) => { a.Handled = true; Open(a.Uri); };
                cw.NavigationStarting += (_, a) =>
                {
                    // внешние ссылки — в браузер, сам календарь остаётся в окне
                    if (!a.Uri.StartsWith("https://calendar.example/", StringComparison.OrdinalIgnoreCase)
                        && !a.Uri.StartsWith("data:") && !a.Uri.StartsWith("about:"))
                    {
                        a.Cancel = true;
                        Open(a.Uri);
                    }
                };
                // Нет интернета — сразу экран «Нет интернета» с кнопкой
                // «ПОВТОРИТЬ», а не блокнот ERR_INTERNET_DISCONNECTED
                cw.NavigationCompleted += (_, a) =>
                {
                    // Cancelled navigations, such as those cancelled above, are skipped; any other
                    // failure replaces the page with the offline screen.
                    if (!a.IsSuccess && a.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled)
                        cw.NavigateToString(Offline);
                };
                // Expects a JSON string like {"auth":"…"}; a non-string message or bad JSON throws
                // and is ignored. A new auth value clears Since, so the next poll starts without a
                // cursor, and polls at once.
                cw.WebMessageReceived += (_, a) =>
                {
                    try
                    {
                        using var doc = JsonDocument.Parse(a.TryGetWebMessageAsString());
                        if (!doc.RootElement.TryGetProperty("auth", out var je)) return;
                        var auth = je.GetString() ?? "";
                        if (auth == st.Auth) return;
                        st.Auth = auth;
                        st.Since = null;
                        Save(st);
                        _ = Poll();
                    }
                    catch { }
                };
                web.Source = new Uri(Url);
            }

            async Task Poll()
            {
                // Returns early while another poll is running or when there is no auth.
                if (polling || string.IsNullOrEmpty(st.Auth)) return;
                polling = true;
                var auth = st.Auth;
                try
                {
                    // First request is {"action":"admin","pw":auth,"scope":"notif"}; later ones
                    // add "since" with the last stored n.
                    var json = st.Since is null
                        ? JsonSerializer.Serialize(new { action = "admin", pw = auth, scope = "notif" })
                        : JsonSerializer.Serialize(new { action = "admin", pw = auth, scope = "notif", since = st.Since.Value });
                    using var r = await http.PostAsync(Api, new StringContent(json, Encoding.UTF8, "text/plain"));
                    // 403 clears auth and cursor, so polling stays idle until the page sends auth
                    // again.
                    if (r.StatusCode == HttpStatusCode.Forbidden)
                    {
                        st.Auth = ""; st.Since = null;
                        Save(st);
                        return;
                    }
                    if (!r.IsSuccessStatusCode) return;
                    using var d = JsonDocument.Parse(await r.Content.ReadAsStringAsync());
                    // auth was captured before the await; if a web message changed st.Auth
                    // meanwhile, this reply belongs to the old value and is dropped.
                    if (auth != st.Auth) return; // смена юзера во время опроса
                    // A reply without an integer "n" throws here, before Since changes, and the
                    // round is skipped by the catch.
                    st.Since = d.RootElement.GetProperty("n").GetInt64();
                    Save(st);
                    if (d.RootElement.TryGetProperty("items", out var items))
                        foreach (var it in items.EnumerateArray())
                        {
                            // Each item becomes a balloon, 1.5 seconds apart; polling stays true
                            // until the last one has been shown.
                            icon.ShowBalloonTip(10000, it.GetProperty("title").GetString(), it.GetProperty("body").GetString(), ToolTipIcon.None);
                            await Task.Delay(1500);
                        }
                }
                catch { /* нет сети — попробуем в следующий раз */ }
                finally { polling = false; }
            }

            /// <summary>
            /// Launches through the shell only the absolute http, https, mailto and tel addresses
            /// that IsExternalLink accepts; failures are ignored.
            /// </summary>
            static void Open(string uri)
            {
                if (!IsExternalLink(uri)) return;
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri) { UseShellExecute = true }); }
                catch { }
            }

            static bool IsExternalLink(string uri)
            {
                // Relative or malformed strings fail here; an absolute address with any other
                // scheme, e.g. file: or javascript:, also returns false.
                if (!Uri.TryCreate(uri, UriKind.Absolute, out var u)) return false;
                return u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp
                    || u.Scheme == Uri.UriSchemeMailto || u.Scheme == "tel";
            }
        }
    }
}
