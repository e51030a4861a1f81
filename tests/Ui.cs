/*
 * Helpers that drive a real Form1 through reflection and the Windows Forms message loop. Open
 * shows the form, Get and Call reach its private fields and methods, and Press shows a button's
 * tab before clicking it. Pump and Until keep messages flowing while a test waits. A modal dialog
 * blocks the call that opens it, so Answer's timer must be started before that call. Parallel
 * tests are turned off because they all share Application.OpenForms.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OBNERO.Tests
{
    /// <summary>
    /// Drives a shown Form1 the way a person does: controls by name, their tab selected first,
    /// modal dialogs answered from a Forms timer.
    /// </summary>
    static class Ui
    {
        /// <summary>
        /// Lets lookups find private and static members as well as public instance ones.
        /// </summary>
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        public static Form1 Open()
        {
            var form = new Form1();
            // Stops the form's "timer" field once the form is disposed, so its ticks don't outlive
            // the test.
            form.Disposed += (s, e) => form.Get<System.Timers.Timer>("timer").Stop();
            form.Show();
            Pump(200);
            return form;
        }

        public static T Get<T>(this Form1 form, string name) => (T)typeof(Form1).GetField(name, Any).GetValue(form);

        public static object Call(this Form1 form, string method, params object[] args)
        {
            // Rethrows the invoked method's own exception instead of the reflection wrapper.
            try { return typeof(Form1).GetMethod(method, Any).Invoke(form, args); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }

        public static void Press(this Form1 form, string name)
        {
            var button = form.Get<Button>(name);
            // PerformClick only clicks a button that can be selected, which needs its tab page
            // shown.
            Select(form, button);
            button.PerformClick();
            Pump(50);
        }

        public static void Select(Form1 form, Control control)
        {
            // Walks up the parent chain so that a control inside a TabPage gets that page
            // selected.
            for (var c = control; c != null; c = c.Parent)
                if (c is TabPage page)
                    form.Get<TabControl>("tabControl1").SelectedTab = page;
            Pump(20);
        }

        public static void Pump(int ms)
        {
            var end = DateTime.Now.AddMilliseconds(ms);
            // Runs DoEvents at least once, even when ms is 0.
            do { Application.DoEvents(); Thread.Sleep(10); } while (DateTime.Now < end);
        }

        public static bool Until(Func<bool> condition, int ms = 8000)
        {
            var end = DateTime.Now.AddMilliseconds(ms);
            while (!condition())
            {
                // Returns false rather than throwing, and only after the condition has failed
                // again past the deadline.
                if (DateTime.Now > end) return false;
                Pump(20);
            }
            return true;
        }

        /// <summary>
        /// Answers the next modal window: the answer gets the window and returns true once done.
        /// </summary>
        public static System.Windows.Forms.Timer Answer(Func<Form, bool> answer)
        {
            var timer = new System.Windows.Forms.Timer { Interval = 200 };
            timer.Tick += (s, e) =>
            {
                // Stopped while answering so that a blocking answer isn't re-entered. It restarts
                // below when no window was accepted, polling every 200 ms.
                timer.Stop();
                // Copied first because answering may close forms and change OpenForms.
                foreach (var window in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
                    if (answer(window)) { timer.Dispose(); return; }
                timer.Start();
            };
            timer.Start();
            return timer;
        }

        /// <summary>Types a path into a file dialog and presses its Save or Open button.</summary>
        public static void AnswerFileDialog(string path) => Answer(window =>
        {
            var name = All(window).OfType<ComboBox>().FirstOrDefault(c => c.DropDownStyle == ComboBoxStyle.DropDown);
            // The mnemonic ampersand is stripped, so "&Save" matches.
            var ok = All(window).OfType<Button>().FirstOrDefault(b => b.Text.Replace("&", "") is "Save" or "Open");
            if (name == null || ok == null) return false;
            name.Text = path;
            ok.PerformClick();
            return true;
        });

        /// <summary>Closes message boxes and hands their text on, until that returns true.</summary>
        public static System.Windows.Forms.Timer AnswerMessageBox(Func<string, bool> text) => Answer(window =>
        {
            var field = window.GetType().GetField("msgbox_text", Any); // Mono's message box
            // Other modal windows are skipped, and the timer keeps polling.
            if (field == null) return false;
            // Closed whatever text returns. Polling stops only once text returns true.
            window.Close();
            return text((string)field.GetValue(window));
        });

        /// <summary>
        /// Depth-first, with each control listed before its children.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<Control> All(Control parent) =>
            parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
    }
}
