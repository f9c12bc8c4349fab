using System;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using System.Threading.Tasks;
using EVTAREL.Scheduler.Services;
using EVTAREL.Scheduler.UI;
using Microsoft.Office.Interop.MSProject;
using Task = System.Threading.Tasks.Task;
using Exception = System.Exception;
using ProjectApp = Microsoft.Office.Interop.MSProject.Application;

namespace EVTAREL.Scheduler.Tests.Scheduler.Cloud
{
    /// <summary>Reaches a dialog's own handlers and controls, as a click on them would.</summary>
    internal static class Ui
    {
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        static Ui()
        {
            // Mono's SoundPlayer never returns on a machine without a sound card (its silent device loops for good) and
            // every later cue holds a pool thread on its lock, till awaits no longer come back: the tests' user keeps
            // the add-in's soundscape off, also after a reset of the settings.
            SettingsService.Instance.Current.General.EnableSubtleSoundscape = false;
            SettingsService.Instance.SettingsChanged += (s, current) => current.General.EnableSubtleSoundscape = false;
        }

        private static readonly Lazy<SynchronizationContext> UiThread = new Lazy<SynchronizationContext>(() =>
        {
            SynchronizationContext context = null;
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                context = new WindowsFormsSynchronizationContext();
                // Mono's WindowsFormsSynchronizationContext posts through one control, made by the first thread that
                // made any control: when a test made a window on another thread first, every await of this thread would
                // wait for that thread's messages for good. The control is made again here.
                var invoker = typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", BindingFlags.Static | BindingFlags.NonPublic);
                if (invoker?.GetValue(null) is Control made && made.InvokeRequired)
                {
                    var control = new Control();
                    control.CreateControl();
                    invoker.SetValue(null, control);
                }
                SynchronizationContext.SetSynchronizationContext(context);
                ready.Set();
                System.Windows.Forms.Application.Run();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            ready.Wait();
            return context;
        });

        /// <summary>
        /// Runs a test body on one UI thread with a message loop, as the host's thread is: the dialogs' awaits come
        /// back to the thread that made their controls. Every test that makes windows runs here (setup tests too):
        /// Mono's WinForms is not to be used from two threads at once. A body that does not finish (a dialog nobody
        /// answers) has its open dialogs cancelled, so the thread is free for the next test.
        /// </summary>
        public static void Pump(Func<Task> body, int timeoutSeconds = 90)
        {
            Exception error = null;
            var done = new ManualResetEventSlim();
            UiThread.Value.Post(async _ =>
            {
                try { await body(); }
                catch (Exception ex) { error = ex; }
                finally
                {
                    // An answer set up for a dialog that never came must not answer the next test's dialog.
                    foreach (var timer in Waiting.ToList()) timer.Dispose();
                    Waiting.Clear();
                    done.Set();
                }
            }, null);
            if (!done.Wait(TimeSpan.FromSeconds(timeoutSeconds)))
            {
                string cancelled = "none (the UI thread is stuck)";
                var answered = new ManualResetEventSlim();
                UiThread.Value.Post(_ =>
                {
                    var modals = System.Windows.Forms.Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList();
                    cancelled = string.Join(", ", modals.Select(f => f.GetType().Name + " \"" + f.Text + "\""));
                    foreach (var form in modals) form.DialogResult = DialogResult.Cancel;
                    answered.Set();
                }, null);
                answered.Wait(TimeSpan.FromSeconds(20));
                throw new TimeoutException("The UI test body did not finish; dialogs cancelled: " + cancelled);
            }
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }

        public static async Task Run(object target, string method, params object[] args)
        {
            var result = target.GetType().GetMethod(method, Any).Invoke(target, args);
            if (result is Task task) await task;
        }

        public static async Task<T> Call<T>(object target, string method, params object[] args) =>
            await (Task<T>)target.GetType().GetMethod(method, Any).Invoke(target, args);

        /// <summary>Lets the message loop run until the condition holds (a dialog loading what it shows).</summary>
        public static async Task Until(Func<bool> condition, int timeoutSeconds = 30)
        {
            var end = DateTime.UtcNow.AddSeconds(timeoutSeconds);
            while (!condition())
            {
                if (DateTime.UtcNow > end) throw new TimeoutException("The dialog did not reach the expected state.");
                await Task.Delay(100);
            }
        }

        /// <summary>Answers the next modal window the code opens (a confirmation or a prompt), typing the text first if given.</summary>
        public static void Answer(DialogResult result, string text = null) => WhenModal(modal =>
        {
            if (text != null) Find<TextBox>(modal).Text = text;
            modal.DialogResult = result;
            return true;
        });

        /// <summary>
        /// Picks a file in the next file dialog (Mono's own dialog form: its file name box and Open/Save button), then
        /// sets up the answer to the window that follows, if given.
        /// </summary>
        public static void AnswerFile(string path, Action next = null) => WhenModal(modal =>
        {
            All<ComboBox>(modal).First(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
            All<Button>(modal).First(b => b.Text.Contains("Open") || b.Text.Contains("Save")).PerformClick();
            next?.Invoke();
            return true;
        });

        private static readonly System.Collections.Generic.HashSet<Form> Handled = new System.Collections.Generic.HashSet<Form>();
        private static readonly System.Collections.Generic.List<System.Windows.Forms.Timer> Waiting = new System.Collections.Generic.List<System.Windows.Forms.Timer>();

        /// <summary>
        /// Hands the next modal window the code opens (the topmost one not handed on before) to the action, again on
        /// every tick until the action says it is done with it; the action may open a modal window of its own.
        /// </summary>
        public static void WhenModal(Func<Form, bool> action)
        {
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            Waiting.Add(timer);
            timer.Tick += (s, e) =>
            {
                var modal = System.Windows.Forms.Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal && f.Visible && !Handled.Contains(f));
                if (modal == null) return;
                timer.Stop();
                if (!action(modal))
                {
                    timer.Start();
                    return;
                }
                Handled.Add(modal);
                Waiting.Remove(timer);
                timer.Dispose();
            };
            timer.Start();
        }

        public static System.Collections.Generic.IEnumerable<T> All<T>(Control parent) where T : Control =>
            parent.Controls.OfType<T>().Concat(parent.Controls.Cast<Control>().SelectMany(All<T>));

        private static T Find<T>(Control parent) where T : Control =>
            parent.Controls.OfType<T>().FirstOrDefault() ?? parent.Controls.Cast<Control>().Select(Find<T>).FirstOrDefault(c => c != null);

        /// <summary>A click on a control that is no button (a tile, a row), as the mouse gives it.</summary>
        public static void Click(Control control) => typeof(Control).GetMethod("OnClick", Any).Invoke(control, new object[] { EventArgs.Empty });

        public static T Get<T>(object target, string field) => (T)target.GetType().GetField(field, Any).GetValue(target);

        public static void Set(object target, string field, object value) => target.GetType().GetField(field, Any).SetValue(target, value);

        /// <summary>The add-in object over the project's host application, as the host hands it in (no startup).</summary>
        public static ThisAddIn AddIn(Project project)
        {
            if (Globals.ThisAddIn == null) return new ThisAddIn(new Microsoft.Office.Tools.HostFactory(), (ProjectApp)project.Application);
            Globals.ThisAddIn.Application = (ProjectApp)project.Application;
            return Globals.ThisAddIn;
        }
    }
}
