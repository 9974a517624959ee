using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace HydraFlash.Tests.App
{
    /// <summary>
    /// Answers the modal windows (message boxes, file dialogs, the program's dialogs) that open on
    /// the thread that made it, while that thread pumps messages: a timer there finds each new one,
    /// records "caption: text" in Seen and closes it with what Answer returns (None: Answer closed
    /// it itself). The default answer is Cancel.
    /// </summary>
    sealed class Modals : IDisposable
    {
        private const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;

        private readonly Timer timer = new Timer() { Interval = 50 };
        private readonly HashSet<Form> answered = new HashSet<Form>();

        public readonly List<string> Seen = new List<string>();
        public Func<Form, DialogResult> Answer = form => DialogResult.Cancel;

        public Modals()
        {
            timer.Tick += Tick;
            timer.Start();
        }

        /// <summary>An answer that fills a file dialog's name box with the path and presses its Open or Save button (and cancels any other window).</summary>
        public static Func<Form, DialogResult> File(string path)
        {
            return form =>
            {
                FieldInfo owner = form.GetType().GetField("owner", Private);
                if (owner == null)
                {
                    return DialogResult.Cancel;
                }
                object dialog = owner.GetValue(form);
                ((ComboBox)typeof(FileDialog).GetField("fileNameComboBox", Private).GetValue(dialog)).Text = path;
                ((Button)typeof(FileDialog).GetField("openSaveButton", Private).GetValue(dialog)).PerformClick();
                return DialogResult.None;
            };
        }

        public bool Saw(string text)
        {
            return Seen.Any(s => s.Contains(text));
        }

        private void Tick(object sender, EventArgs e)
        {
            foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => f.Modal && answered.Add(f)).ToArray())
            {
                FieldInfo message = form.GetType().GetField("msgbox_text", Private);
                Seen.Add(form.Text + ": " + (message != null ? message.GetValue(form) : ""));
                // Answered from the window's own loop, so that a window the answer opens is found too.
                form.BeginInvoke((Action)(() =>
                {
                    DialogResult result = Answer(form);
                    if (result != DialogResult.None)
                    {
                        form.DialogResult = result;
                    }
                }));
            }
        }

        public void Dispose()
        {
            timer.Dispose();
        }
    }
}
