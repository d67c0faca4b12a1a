using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace ObsaVan.Tests
{
    // The tests of one project share one running program, so they run in the order of their names.
    public class ByName : ITestCaseOrderer
    {
        public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> cases) where T : ITestCase =>
            cases.OrderBy(c => c.TestMethod.Method.Name, StringComparer.Ordinal);
    }

    // Runs ObsaVan's own Program.Main, once a process, on a UI thread of its own, and reaches into
    // the window that it opens.
    static class App
    {
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        public static readonly Type Program = Assembly.Load("ObsaVan").GetType("ObsaVan.Program");
        public static readonly string Data = Path.Combine(Path.GetTempPath(), "obsavan-" + Guid.NewGuid());
        public static readonly string StateFile = Path.Combine(Data, "push.json");
        public static Thread UiThread;
        public static Form Window;

        public static void Start(params string[] args)
        {
            Environment.SetEnvironmentVariable("SYBEVIK_DATA", Data);
            UiThread = new Thread(() => Main(args)) { IsBackground = true };
            UiThread.SetApartmentState(ApartmentState.STA);
            UiThread.Start();
            Until(() => (Window = Forms("MainForm").FirstOrDefault()) != null);
        }

        public static void Main(params string[] args) => Program.GetMethod("Main", Any).Invoke(null, new object[] { args });

        // Mono's OpenForms holds only forms that were shown: its table of windows holds hidden ones too.
        public static Form[] Forms(string type)
        {
            var windows = (Hashtable)typeof(Form).Assembly.GetType("System.Windows.Forms.Hwnd").GetField("windows", Any).GetValue(null);
            lock (windows)
                return windows.Keys.Cast<IntPtr>().Select(Control.FromHandle).OfType<Form>()
                    .Where(f => f.GetType().Name == type).Distinct().ToArray();
        }

        public static NotifyIcon TrayIcon => Get<NotifyIcon>(Window, "icon");

        // NotifyIcon's OnMouseClick is private in Mono: this is the user's click on the tray icon.
        public static void ClickIcon(MouseButtons button) => Call(TrayIcon, "OnMouseClick", new MouseEventArgs(button, 1, 0, 0, 0));

        public static T Get<T>(object o, string field) => (T)o.GetType().GetField(field, Any).GetValue(o);

        public static object Call(object o, string method, params object[] args) =>
            (o as Type ?? o.GetType()).GetMethod(method, Any).Invoke(o is Type ? null : o, args);

        public static T Ui<T>(Func<T> f) => (T)Window.Invoke(f);

        public static void Ui(Action a) => Window.Invoke(a);

        public static void Until(Func<bool> done, double seconds = 10)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!done())
            {
                Assert.True(DateTime.Now < end, "timed out");
                Thread.Sleep(50);
            }
        }
    }
}
