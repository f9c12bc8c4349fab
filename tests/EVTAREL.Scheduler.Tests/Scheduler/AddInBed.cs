/*
 * Test bed of the add-in job tests: the add-in started the way the host starts it (stubs/MSProjectHost):
 * the MS Project stand-in opens a project, ThisAddIn is created with the host's factory and its startup
 * runs, all on one UI thread. Tests run their bodies on that thread, open their own
 * project into the same host, press the ribbon's buttons and answer the dialogs that come up.
 * Needs an X display (xvfb-run).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Office.Interop.MSProject;
using Microsoft.Office.Tools;
using Exception = System.Exception;
using Xunit;

namespace EVTAREL.Scheduler.Tests.Scheduler
{
    [CollectionDefinition("Add-in", DisableParallelization = true)]
    public sealed class AddInCollection : ICollectionFixture<AddInBed> { }

    public sealed class AddInBed : IDisposable
    {
        public ApplicationClass App { get; private set; }
        public ThisAddIn AddIn { get; private set; }

        public AddInBed()
        {
            Run(() =>
            {
                App = new ApplicationClass();
                App.FileOpenEx(TestProjects.Write(TestProjects.TwoPackagesTasks));
                // One add-in a process, as under VSTO: the cloud tests may have created it (without startup).
                AddIn = Globals.ThisAddIn ?? new ThisAddIn(new HostFactory(), App);
                AddIn.Application = App;
                AddIn.OnStartup();
            });
        }

        /// <summary>
        /// Runs the test body on the UI thread the cloud tests use too: Mono's WinForms shares one X
        /// connection between threads, so a second thread pumping messages steals the first one's events.
        /// </summary>
        public void Run(Action body)
        {
            Cloud.Ui.Pump(() =>
            {
                body();
                return System.Threading.Tasks.Task.CompletedTask;
            });
        }

        /// <summary>Opens a project into the host (it becomes the active project) and gives it.</summary>
        public Project Open(string fileName, string tasksXml = TestProjects.TwoPackagesTasks, string extra = "")
        {
            App.FileOpenEx(TestProjects.Write(tasksXml, extra: extra, fileName: fileName));
            return App.ActiveProject;
        }

        /// <summary>A click on the ribbon button with this label, as the host raises it.</summary>
        public void Click(string label)
        {
            var button = AddIn.Ribbon.Tabs.SelectMany(t => t.Groups).SelectMany(g => g.Items).FirstOrDefault(b => b.Label.StartsWith(label, StringComparison.Ordinal));
            Assert.True(button != null, "no ribbon button " + label);
            button.PerformClick();
        }

        public void Dispose()
        {
            try { Run(() => AddIn.OnShutdown()); }
            catch { }
        }
    }

    /// <summary>What a user does with the add-in's windows: waits, finds controls, answers dialogs.</summary>
    internal static class Ui
    {
        public static T Field<T>(object owner, string name)
        {
            for (var type = owner.GetType(); type != null; type = type.BaseType)
            {
                var field = type.GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                if (field != null) return (T)field.GetValue(owner);
            }
            throw new MissingFieldException(owner.GetType().Name, name);
        }

        /// <summary>Calls a private handler of a form or control, as its button or menu would.</summary>
        public static void Invoke(object owner, string method, params object[] args)
        {
            var info = owner.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
            Assert.True(info != null, "no method " + method);
            try { info.Invoke(owner, args); }
            catch (TargetInvocationException ex) { ExceptionDispatchInfo.Capture(ex.InnerException).Throw(); }
        }

        /// <summary>Pumps the UI thread's messages until the condition holds.</summary>
        public static void WaitFor(Func<bool> condition, string what, Func<object> shows = null, int timeoutMs = 30000)
        {
            var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < until, "timed out waiting for " + what + (shows == null ? string.Empty : "; shows " + shows()));
                System.Windows.Forms.Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        /// <summary>Waits, pumping messages, for a task that finishes on this thread.</summary>
        public static T Await<T>(System.Threading.Tasks.Task<T> task)
        {
            WaitFor(() => task.IsCompleted, "the task");
            return task.GetAwaiter().GetResult();
        }

        public static IEnumerable<Control> All(Control root)
        {
            foreach (Control child in root.Controls)
            {
                yield return child;
                foreach (var grandChild in All(child)) yield return grandChild;
            }
        }

        public static Form OpenForm<T>() where T : Form =>
            System.Windows.Forms.Application.OpenForms.Cast<Form>().LastOrDefault(f => f is T && !f.InvokeRequired && f.Visible);

        /// <summary>
        /// Runs the action while answering, in order, each modal window it opens on this thread (also the
        /// windows it opens after an await). A window with no answer left is cancelled and fails the
        /// test, so a test never hangs on a dialog.
        /// </summary>
        public static void Answering(Action action, params Func<Form, bool>[] answers)
        {
            var pending = new Queue<Func<Form, bool>>(answers);
            var handled = new HashSet<Form>(System.Windows.Forms.Application.OpenForms.Cast<Form>());
            var unexpected = new List<string>();
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            bool answering = false;
            timer.Tick += (s, e) =>
            {
                // An answer that opens a dialog of its own answers it with a nested Answering.
                if (answering) return;
                var form = System.Windows.Forms.Application.OpenForms.Cast<Form>()
                    .LastOrDefault(f => f.Modal && f.Visible && !f.InvokeRequired && !handled.Contains(f));
                if (form == null) return;
                if (pending.Count == 0)
                {
                    handled.Add(form);
                    unexpected.Add(form.Text + ": " + string.Join(" ", All(form).OfType<Label>().Select(l => l.Text)));
                    form.DialogResult = DialogResult.Cancel;
                    return;
                }
                answering = true;
                try
                {
                    if (pending.Peek()(form))
                    {
                        handled.Add(form);
                        pending.Dequeue();
                    }
                }
                finally
                {
                    answering = false;
                }
            };
            timer.Start();
            try
            {
                action();
                // Handlers that await their work ask their questions later: pump until they are answered.
                var until = DateTime.UtcNow.AddSeconds(30);
                while (pending.Count > 0 && DateTime.UtcNow < until)
                {
                    System.Windows.Forms.Application.DoEvents();
                    Thread.Sleep(20);
                }
            }
            finally
            {
                timer.Stop();
                timer.Dispose();
            }
            Assert.True(unexpected.Count == 0, "unexpected dialog: " + string.Join(" | ", unexpected));
            Assert.True(pending.Count == 0, pending.Count + " dialog(s) never came up");
        }

        /// <summary>Presses the window's button with this text.</summary>
        public static Func<Form, bool> Press(string text) => form =>
        {
            var button = All(form).OfType<Button>().FirstOrDefault(b => b.Visible && b.Enabled && Regex.Replace(b.Text, "&(.)", "$1").Trim() == text);
            if (button == null) return false;
            button.PerformClick();
            return true;
        };

        /// <summary>Types the path into a file dialog and presses Save or Open.</summary>
        public static Func<Form, bool> FileName(string path, Action<string> suggested = null) => form =>
        {
            var name = All(form).Where(c => c.GetType() == typeof(ComboBox)).Cast<ComboBox>().FirstOrDefault(c => c.DropDownStyle == ComboBoxStyle.DropDown);
            if (name == null) return false;
            suggested?.Invoke(name.Text);
            name.Text = path;
            return Press("Save")(form) || Press("Open")(form);
        };

        /// <summary>Looks at the window (to read what it shows), then presses the button.</summary>
        public static Func<Form, bool> Read(Action<Form> look, string thenPress) => form =>
        {
            look(form);
            return Press(thenPress)(form);
        };
    }
}
