/*
 * Keeps at most one wait form per WaitDialogID open over a parent form. Show creates and positions
 * a FormWait, tags it with its ID and keeps it in a shared list. Hide closes the form with that ID
 * and drops it from the list. A lock guards the list, and each new form is offset so stacked
 * dialogs stay visible.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using HydraFlash.Forms;
using System.Drawing;
using System.Linq;

namespace HydraFlash
{
    static class WaitDialog
    {
        static object syncRoot = new object();
        /// <summary>
        /// Every entry's Tag is its WaitDialogID, which GetForm relies on when it casts.
        /// </summary>
        static List<FormWait> forms = new List<FormWait>();

        static WaitDialog()
        {
        }

        /// <summary>
        /// Returns a FormWait that has the specified ID
        /// </summary>
        /// <param name="id">ID of the form</param>
        /// <returns>FormWait with the specified ID</returns>
        static FormWait GetForm(WaitDialogID id)
        {
            return forms.FirstOrDefault<FormWait>(f => (WaitDialogID)f.Tag == id);
        }

        /// <summary>
        /// Gets the number of open dialogs
        /// </summary>
        /// <returns>Number of Dialogs</returns>
        static int GetCount()
        {
            return forms.Count;
        }

        /// <summary>
        /// Show a new wait dialog (unless one with the same id is already shown)
        /// </summary>
        /// <param name="id">ID of the form</param>
        /// <param name="message">Message to show on the wait form</param>
        internal static void Show(WaitDialogID id, string message)
        {
            // Uses the first open FormMain as the parent; if none is open, nothing is shown.
            foreach (Form form in Application.OpenForms)
            {
                if (form.GetType() == typeof(FormMain))
                {
                    Show(id, form, message);

                    return;
                }
            }
        }
        internal static void Show(WaitDialogID id, Form parent, string message)
        {
            lock (syncRoot)
            {
                FormWait wait = GetForm(id);

                // If a dialog with this ID is already open, nothing changes, including its
                // message.
                if (wait == null)
                {
                    wait = new FormWait();
                    wait.Tag = id;
                    wait.Message = message;
                    wait.StartPosition = FormStartPosition.Manual;

                    // Cascades by 10 pixels per open dialog: with two already open, the new one
                    // sits 20 pixels right of and below the parent's centre.
                    int offset = (10 * forms.Count);
                    wait.Location = new Point(parent.Location.X + offset + ((parent.Width - wait.Width) / 2),
                                           parent.Location.Y + offset + ((parent.Height - wait.Height) / 2));

                    wait.Show(parent);

                    forms.Add(wait);
                }
            }
        }

        /// <summary>
        /// Hide an existing wait dialog
        /// </summary>
        /// <param name="id">ID of the form</param>
        internal static void Hide(WaitDialogID id)
        {
            lock (syncRoot)
            {
                FormWait form = GetForm(id);

                if (form != null)
                {
                    // Closing and removing together keep the list in step with the open forms;
                    // Hide for an unknown ID does nothing.
                    form.Close();

                    forms.Remove(form);
                }
            }
        }
    }
}
