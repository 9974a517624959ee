/*
 * Checks the main window's own jobs at start, in its information, about and options dialogs, and
 * on closing, with no user involved. The MainWindow helper builds the form and finds controls by
 * name with Get. It runs event handlers by name with Call, and it answers and records every modal
 * dialog through Modals. The window stores its settings in Properties.Settings.Default, so each
 * check calls Reload first to read what was saved rather than what is held in memory.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using HydraFlash.Controls;
using HydraFlash.Forms;
using Xunit;

namespace HydraFlash.Tests.App
{
    using Hardware = global::HydraFlash.Hardware;

    /// <summary>
    /// The main window's own jobs: start, dialogs and closing.
    /// </summary>
    public sealed class WindowJobTests
    {
        [Fact]
        public void StartReadsTheDefaultRegistrationAndWorksOfflineWithoutTheLicence()
        {
            // With no chip attached and no licence to be had at start, the window must fall back
            // to the default registration and to offline mode.
            using (MainWindow window = new MainWindow(null, "unplugged"))
            {
                Assert.Equal(1, UserRegistration.Current.ID);
                Assert.Equal("User ID: Default", window.Get<ToolStripStatusLabel>("toolStripStatusLabelUserID").Text);
                Assert.Equal("Working Offline", window.Get<ToolStripStatusLabel>("toolStripStatusLabelMsg").Text);
                // Saw only proves the notice was raised through the modal recorder; the test never
                // has to dismiss it.
                Assert.True(window.Modals.Saw("Server Connection Unavailable: You are working in Offline mode."));
                // globals.Online is static state that every test in the run shares, so later tests
                // start from this value.
                Assert.False(globals.Online);
                // Offline, the default user keeps local files; with no chip the no-hardware panel shows.
                Assert.True(window.List.AllowBrowse);
                // The no-hardware panel shows because the "unplugged" argument gives the window no
                // chip.
                Assert.True(window.Get<NoHardware>("noHardware1").Visible);
            }
        }

        [Fact]
        public void DeviceInformationAboutAndOptionsDialogsShowTheirs()
        {
            using (MainWindow window = new MainWindow())
            {
                // Holds whatever the last informational dialog displayed: a label's text for
                // About, or the grid's selected object for the hardware information dialog.
                object shown = null;
                window.Modals.Answer = form =>
                {
                    // For the options dialog the callback types the address and presses OK itself,
                    // so the dialog's own OK handling runs; it returns None rather than picking a
                    // result.
                    if (form is FormOptions)
                    {
                        MainWindow.Get<TextBox>(form, "textBoxAlternateIP").Text = "127.0.0.1:2";
                        MainWindow.Get<Button>(form, "buttonOK").PerformClick();
                        return DialogResult.None;
                    }
                    shown = form is FormAbout ? MainWindow.Get<Label>(form, "labelVersion").Text : MainWindow.Get<PropertyGrid>(form, "propertyGrid1").SelectedObject;
                    return DialogResult.OK;
                };

                window.Call("toolStripMenuItemHardwareInfo_Click", null, EventArgs.Empty);
                // Same checks reference identity, so the grid must hold the very object that
                // Hardware.GetInfo returns.
                Assert.Same(Hardware.GetInfo(), shown);
                window.Call("toolStripButtonAbout_Click", null, EventArgs.Empty);
                Assert.Equal("Version 1.0.0", shown);

                window.Call("toolStripMenuItemOptions_Click", null, EventArgs.Empty);
                // Reload discards in-memory values, so the assert passes only if the options
                // dialog saved AlternateIP.
                Properties.Settings.Default.Reload();
                Assert.Equal("127.0.0.1:2", Properties.Settings.Default.AlternateIP);
            }
        }

        [Fact]
        public void ClosingAsksWhilePositionsArePendingAndTheWindowPlaceIsKept()
        {
            // Declared outside both windows so that the second start can be compared with the
            // place the first window saved.
            Point place = new Point(40, 30);
            using (MainWindow window = new MainWindow(null, "unplugged"))
            {
                // A 32768-byte zeroed file in the window's state folder is dropped on position 0,
                // which leaves a change pending and makes closing ask for confirmation.
                System.IO.File.WriteAllBytes(window.State("new.bin"), new byte[32768]);
                window.Position("CalibrationDropped", 0, window.State("new.bin"));
                window.Form.Location = place;

                // Answering No to the close confirmation cancels the close, so the form stays
                // visible.
                window.Modals.Answer = form => DialogResult.No;
                window.Form.Close();
                Assert.True(window.Modals.Saw("Close Confirmation"));
                Assert.True(window.Form.Visible);

                // Yes lets the close go ahead: the form is disposed and its location is written to
                // ApplicationPoint.
                window.Modals.Answer = form => DialogResult.Yes;
                window.Form.Close();
                Assert.True(window.Form.IsDisposed);
                Properties.Settings.Default.Reload();
                Assert.Equal(place, Properties.Settings.Default.ApplicationPoint);
            }
            // A fresh window reads ApplicationPoint at start and opens at (40, 30).
            using (MainWindow window = new MainWindow(null, "unplugged"))
            {
                Assert.Equal(place, window.Form.Location);
            }
        }
    }
}
