using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using SoftwareManager.Models;

namespace SoftwareManager.Tests
{
    /// <summary>
    /// The main window on one UI thread for all tests, and the reach into its private parts.
    /// </summary>
    public static class Ui
    {
        private static readonly Control Pump = StartPump();

        private static Control StartPump()
        {
            Control pump = null;
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                pump = new Control();
                pump.CreateControl();
                ready.Set();
                Application.Run();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
            return pump;
        }

        public static T Run<T>(Func<T> func) => (T)Pump.Invoke(func);

        public static void Run(Action action) => Pump.Invoke(action);

        /// <summary>
        /// Opens the main window as Program does and waits until the catalogue is loaded and the
        /// start's installed-software scan has ended.
        /// </summary>
        public static MainForm Open(bool reset = true)
        {
            if (reset) Stub.ResetInstalls();
            var form = Run(() =>
            {
                var f = new MainForm();
                // The scan ends by refreshing the title (UpdateTitleLabel), which cannot run before
                // the loading panel hides: the title is blanked then, and set again by that refresh.
                var loading = Get<Panel>(f, "_loadingPanel");
                loading.VisibleChanged += (s, e) => { if (!loading.Visible) Get<Label>(f, "_titleLabel").Text = ""; };
                f.Show();
                return f;
            });
            WaitFor(() => Get<AppConfig>(form, "_config") != null && !Get<Panel>(form, "_loadingPanel").Visible
                && Get<Label>(form, "_titleLabel").Text == Get<string>(form, "_currentCategory"), "catalogue loaded and scanned");
            return form;
        }

        public static void Close(Form form) => Run(() => form.Dispose());

        public static void WaitFor(Func<bool> condition, string what, int seconds = 40)
        {
            var sw = Stopwatch.StartNew();
            while (!Run(condition))
            {
                if (sw.Elapsed.TotalSeconds > seconds) throw new TimeoutException("waiting for " + what);
                Thread.Sleep(100);
            }
        }

        public static T Get<T>(object target, string field) =>
            (T)target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);

        public static void Set(object target, string field, object value) =>
            target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);

        /// <summary>Calls a private method (on the UI thread for a control).</summary>
        public static object Call(object target, string method, params object[] args)
        {
            var type = target as Type ?? target.GetType();
            var m = type.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
                .First(x => x.Name == method && x.GetParameters().Length == args.Length);
            object instance = target is Type ? null : target;
            return target is Control ? Run(() => m.Invoke(instance, args)) : m.Invoke(instance, args);
        }

        /// <summary>A left click as the user makes it: mouse down, then the click.</summary>
        public static void Click(Control control)
        {
            Call(control, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0));
            Call(control, "OnClick", EventArgs.Empty);
        }

        /// <summary>A real click at a point of the screen (Xvfb), through xdotool.</summary>
        public static void ClickScreen(Point point)
        {
            Process.Start("xdotool", $"mousemove {point.X} {point.Y} click 1").WaitForExit();
        }

        /// <summary>The list card of a software item, with its action button.</summary>
        public static Panel Card(MainForm form, string name) => Run(() =>
            Get<FlowLayoutPanel>(form, "_softwareFlowPanel").Controls.OfType<Panel>()
                .FirstOrDefault(p => (p.Tag as SoftwareInfo)?.Name == name));

        public static Button ActionButton(Panel card) => Run(() => card.Controls.OfType<MainForm.StyledButton>().First());

        public static string Text(Control control) => Run(() => control.Text);

        public static SoftwareInfo Software(MainForm form, string name) =>
            Run(() => Get<System.Collections.Generic.List<SoftwareInfo>>(form, "_allSoftware").First(s => s.Name == name));

        public static void SelectCategory(MainForm form, string category) => Call(form, "SelectCategory", category, true);

        /// <summary>The open message box with this caption (shown by any thread); null when none.</summary>
        public static Form Dialog(string caption) => Run(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == caption));

        public static void CloseDialog(Form dialog) => dialog.Invoke((Action)dialog.Close);
    }
}
