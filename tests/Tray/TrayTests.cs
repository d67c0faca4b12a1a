/*
 * Starts the program from the tray with the WebView2 loader pointed at a folder that does not
 * exist, then checks two things. The window and browser stay absent until the icon is clicked. The
 * missing-runtime message is shown, and closing it ends the program.
 */
using System;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;
using static ObsaVan.Tests.App;

namespace ObsaVan.Tests
{
    // Started from the tray, as at sign-in, on a machine without the WebView2 runtime.
    public class TrayStarted
    {
        public TrayStarted()
        {
            // Set before Start so the stub's CreateAsync throws WebView2RuntimeNotFoundException.
            Environment.SetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", "/nonexistent");
            Start("--tray");
        }
    }

    /// <summary>
    /// Job02 must run before Job11, because Job11 ends the UI thread.
    /// </summary>
    [TestCaseOrderer("ObsaVan.Tests.ByName", "Tray")]
    public class TrayTests : IClassFixture<TrayStarted>
    {
        [Fact]
        public void Job02_TrayStartShowsNoWindowUntilAsked()
        {
            // An empty UI call waits until startup work queued on the UI thread has run.
            Ui(() => { });
            Assert.False(Window.Visible);
            Assert.True(TrayIcon.Visible);
            Assert.Null(Get<WebView2>(Window, "web").CoreWebView2);
            Assert.Empty(Forms("MessageBoxForm"));
            Window.BeginInvoke(new Action(() => ClickIcon(MouseButtons.Left)));
            Until(() => Window.Visible && Forms("MessageBoxForm").Length == 1);
        }

        [Fact]
        public void Job11_NoRuntimeTellsAndQuits()
        {
            Window.BeginInvoke(new Action(() => TrayIcon.ContextMenuStrip.Items[0].PerformClick()));
            Until(() => Forms("MessageBoxForm").Length == 1);
            var box = Forms("MessageBoxForm")[0];
            Assert.StartsWith("Нужен компонент Microsoft Edge WebView2", Get<string>(box, "msgbox_text"));
            var icon = TrayIcon;
            box.Invoke(new Action(box.Close));
            // The icon was captured before closing, so its Visible is still readable after the
            // program has quit.
            Assert.True(UiThread.Join(10000));
            Assert.False(icon.Visible);
        }
    }
}
