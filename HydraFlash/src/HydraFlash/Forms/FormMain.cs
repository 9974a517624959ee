/*
 * Runs the main window of a tool that writes calibrations to numbered positions on an attached
 * chip, saves positions back to files, and saves a full ECU image. Load restores settings and
 * registration, and Shown starts the licence fetch. The fetched licence goes through
 * ProcessReceivedLicense, which stores server options; RefreshRegistration and RefreshEnables then
 * turn the stored state into visible panels, labels and enabled buttons. Long operations run on
 * background workers whose completion handlers hide their dialog, handle the result and call
 * RefreshEnables, which is how the UI leaves its busy state. Hardware's connection event and a 500
 * ms timer keep connection and ignition state current.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

using HydraFlash.Diagnostics;
using HydraFlash.Controls;
using System.Diagnostics;
using HydraFlash.Security;

namespace HydraFlash.Forms
{
    /// <summary>
    /// Holds almost no domain state of its own. It reads and writes the shared Hardware,
    /// UserRegistration.Current and globals objects, and keeps only the last licence and the target
    /// path of the read in progress.
    /// </summary>
    internal class FormMain : Form
    {
        #region Class variables

        /// <summary>
        /// The licence last passed to ProcessReceivedLicense. It is null before the first fetch
        /// completes and whenever the fetch is treated as offline. The calibration picker in
        /// calibrationList1_PositionEditClicked receives it as its source.
        /// </summary>
        private LicenseFile license;
        /// <summary>
        /// Destination path shared between the start and the end of a read. ReadPosition and
        /// ReadECU set it before starting their worker, and the matching completion handler writes
        /// the received bytes to it.
        /// </summary>
        private string receiveFileName;

        #endregion
        #region Designer variables

        /// <summary>
        /// Owns the designer-created tooltip, timer and binding sources, which are constructed with
        /// it. Dispose releases it.
        /// </summary>
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.MenuStrip menuStrip1;
        private System.Windows.Forms.ToolStripMenuItem fileToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemExit;
        private System.Windows.Forms.ToolStripMenuItem helpToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemCheckForUpdates;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemAbout;
        private System.Windows.Forms.ToolTip toolTip1;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemRegistration;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemActivation;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator2;
        private System.Windows.Forms.ToolStripButton toolStripButtonRefresh;
        private System.Windows.Forms.ToolStripButton toolStripButtonProgram;
        private System.Windows.Forms.ToolStripMenuItem hydraChipToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemHardwareInfo;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemUpdateFirmware;
        private System.Windows.Forms.ToolStripButton toolStripButtonVerify;
        private System.Windows.Forms.ToolStripButton toolStripButtonAbout;
        private System.Windows.Forms.ToolStripStatusLabel toolStripStatusLabelMsg;
        private System.Windows.Forms.ToolStripStatusLabel toolStripStatusLabelVehicle;
        private System.Windows.Forms.ToolStripStatusLabel toolStripStatusLabelOnline;
        private System.Windows.Forms.StatusStrip statusStrip1;
        /// <summary>
        /// Enabled in the designer with a 500 ms interval. Its tick alone decides whether the Read
        /// ECU menu item and button are enabled.
        /// </summary>
        private System.Windows.Forms.Timer timerVehicleStatus;
        private System.Windows.Forms.BindingSource calibrationFileInfoBindingSource;
        private System.Windows.Forms.BindingSource calibrationFileInfoBindingSource1;
        private System.Windows.Forms.ToolStripMenuItem toolsToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemConversions;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemOptions;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemRefreshCals;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator8;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator3;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator4;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator5;
        private System.Windows.Forms.Panel panel2;
        /// <summary>
        /// Shown whenever Hardware reports boot mode. RefreshEnables docks it to fill the form and
        /// brings it forward.
        /// </summary>
        private HydraFlash.Controls.ChipBootMode bootMode1;
        /// <summary>
        /// Shown when the software is activated but no chip is connected.
        /// </summary>
        private HydraFlash.Controls.NoHardware noHardware1;
        /// <summary>
        /// Shown whenever the software is not activated. Its Activate event starts the same flow as
        /// the Activate Software menu item.
        /// </summary>
        private HydraFlash.Controls.NotActivated notActivated1;
        /// <summary>
        /// Holds the choice for each position. GetCalibrations returns nullable entries indexed by
        /// position, which Hardware.GetRequiresEditCount and Hardware.RequiresEdit compare against
        /// the chip.
        /// </summary>
        private HydraFlash.Controls.CalibrationList calibrationList1;
        /// <summary>
        /// Scrolling host for the calibration list. FormMain_Load rescales its AutoScrollMinSize
        /// height by the DPI factor.
        /// </summary>
        private PanelEx panel1;
        private ToolStripEx toolStrip1;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator6;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemReadECU;
        private System.Windows.Forms.ToolStripStatusLabel toolStripStatusLabelUserID;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator7;
        private System.Windows.Forms.ToolStripButton toolStripButtonReadECU;
        private System.Windows.Forms.ToolStripButton toolStripButtonPrintCalList;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator9;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator10;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemPrintCalList;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemResetSoftwareActivation;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator11;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator12;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemRemoteDesktop;
        private System.Windows.Forms.ToolStripStatusLabel toolStripStatusLabelPATS;
        private System.Windows.Forms.ToolStripStatusLabel toolStripStatusLabelChipSerial;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemForceUpdateDeviceFirmware;

        #endregion
        #region Class properties

        /// <summary>
        /// ProcessReceivedLicense reads this right after it stores the new licence and copies the
        /// result into globals.Online.
        /// </summary>
        private bool IsOnline
        {
            // Online means a licence with at least one container was received. An empty licence is
            // treated as offline.
            get { return this.license != null; }
        }

        #endregion
        /// <summary>
        /// Initializes a new instance of the MainForm class.
        /// </summary>
        public FormMain()
        {
            // This call is required by the Windows Form Designer.
            InitializeComponent();
        }

        /// <summary>
        /// Handles the Load event of the FormMain control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void FormMain_Load(object sender, EventArgs e)
        {
            // Display the build version number in the caption.
            AssemblyName assemblyName = new AssemblyName(Assembly.GetAssembly(typeof(FormMain)).FullName);
            Version v = assemblyName.Version;
            this.Text = string.Format("HydraFlash by PeltaLio Performance - v{0}.{1}.{2}.{3}", v.Major, v.Minor, v.Build, v.Revision);

            // Check for any required upgrade
            try
            {
                // Settings are carried over from the previous install once, then the flag is
                // cleared and saved. A failure is logged and startup continues.
                if (Properties.Settings.Default.RequiresUpgrade)
                {
                    Properties.Settings.Default.Upgrade();
                    Properties.Settings.Default.RequiresUpgrade = false;
                    // Saving immediately keeps the flag cleared even if the application ends
                    // before FormClosed saves again.
                    Properties.Settings.Default.Save();
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged. The stack trace and any inner exception
                // are not recorded.
                HydraFlash.Diagnostics.EventLog.WriteEntry("An error occurred while upgrading application settings\r\nDetails:" + ex.Message, EventLogEntryType.Error);
            }

            // Restore the window location and size.
            RefreshRegistration();
            Hardware.Init(this);
            Hardware.ConnectedChanged += new EventHandler(Hardware_ConnectedChanged);
            // An empty stored point means no usable position was saved, for example after closing
            // minimised. The designer layout is then kept.
            if (!Properties.Settings.Default.ApplicationPoint.IsEmpty)
            {
                // A manual start position makes the form use the saved Location instead of placing
                // the window itself.
                StartPosition = FormStartPosition.Manual;
                Location = Properties.Settings.Default.ApplicationPoint;
                Size = Properties.Settings.Default.ApplicationSize;
                WindowState = Properties.Settings.Default.ApplicationState;
            }

            SizeF scale = CurrentAutoScaleDimensions;
            // 6×13 is the design-time AutoScaleDimensions. At 150% DPI the font scale is about
            // 9×19.5, giving a factor of 1.5.
            SizeF original = new SizeF(6, 13);
            // scaleFactor is stored in globals, so every reader of it gets the ratio computed
            // here. The width and height ratios are computed separately.
            globals.scaleFactor.Width = scale.Width / original.Width;
            globals.scaleFactor.Height = scale.Height / original.Height;

            // The list's minimum scroll height is designed at 1140 pixels and is scaled by the
            // same factor, for example 1710 at 1.5.
            panel1.AutoScrollMinSize = new Size(0, (int)(panel1.AutoScrollMinSize.Height * globals.scaleFactor.Height));
        }



        /// <summary>
        /// Runs once, when the form first appears. The fetch it starts also runs from the Refresh
        /// button, the F5 menu item, after a successful activation and after an activation reset.
        /// </summary>
        private void FormMain_Shown(object sender, EventArgs e)
        {
            // The licence is fetched after the form is shown, so its wait dialog has a visible
            // owner.
            RetrieveLicenseFile();
        }

        ///// <summary>
        ///// Handles the FormClosing event of the FormMain control.
        ///// </summary>
        ///// <param name="sender">The source of the event.</param>
        ///// <param name="e">The <see cref="System.Windows.Forms.FormClosingEventArgs"/> instance containing the event data.</param>
        private void FormMain_FormClosing(object sender, FormClosingEventArgs e)
        {
            //// If the user registration is activated then check to see if
            //// there are any positions that need to be programmed and prompt the user before allowing the
            //// application to close.
            if (UserRegistration.Current.Activated &&
                Hardware.GetRequiresEditCount(calibrationList1.GetCalibrations()) > 0)
            {
                // The prompt appears only when the software is activated and at least one position
                // differs from the chip. Yes lets the close continue.
                if (MessageBox.Show("There are positions that contain calibrations that have not yet been programmed.\r\n\r\nDo you wish to continue and close the application without programming those positions?", "Close Confirmation", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.No)
                {
                    // Cancelling keeps the form open, and FormClosed does not run, so neither
                    // Hardware.Close nor the settings save happens.
                    e.Cancel = true;
                    return;
                }
            }


        }

        ///// <summary>
        ///// Handles the FormClosed event of the FormMain control.
        ///// </summary>
        ///// <param name="sender">The source of the event.</param>
        ///// <param name="e">The <see cref="System.Windows.Forms.FormClosedEventArgs"/> instance containing the event data.</param>
        private void FormMain_FormClosed(object sender, FormClosedEventArgs e)
        {
            // The hardware is closed before the settings are saved.
            Hardware.Close();

            // Save the last location and size of the window in the settings file.
            if (WindowState != FormWindowState.Minimized)
            {
                // The bounds are saved only from a normal or maximised window. A maximised window
                // stores its current Size together with the Maximized state.
                Properties.Settings.Default.ApplicationPoint = Location;
                Properties.Settings.Default.ApplicationSize = Size;
                Properties.Settings.Default.ApplicationState = WindowState;
            }
            else
            {
                // Only the point is cleared. The size and state from an earlier save stay in the
                // settings but are ignored at the next start, because Load tests the point first.
                Properties.Settings.Default.ApplicationPoint = Point.Empty;
            }

            // Runs in both branches, so a cleared point is persisted as well.
            Properties.Settings.Default.Save();
        }

        ///// <summary>
        ///// Handles the Click event of the toolStripMenuItemExit control.
        ///// </summary>
        ///// <param name="sender">The source of the event.</param>
        ///// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void toolStripMenuItemExit_Click(object sender, EventArgs e)
        {
            // Close raises FormClosing, so the pending-programming prompt also applies to this
            // menu item and its Alt+F4 shortcut.
            Close();
        }

        /// <summary>
        /// Reloads the stored registration on every call before reading Activated. Values saved
        /// elsewhere, such as the server ID saved by ProcessReceivedLicense, are therefore picked
        /// up here.
        /// </summary>
        private bool GetUserRegistration()
        {
            UserRegistration.Current.Load();
            return UserRegistration.Current.Activated;
        }

        #region General Methods

        /// <summary>
        /// Reloads registration and then sets the menu items, the user ID label and the list's
        /// permissions from it. It ends with RefreshEnables, so the panels and buttons match the
        /// reloaded activation state.
        /// </summary>
        private void RefreshRegistration()
        {
            // The load inside GetUserRegistration must come first, because the ID and options
            // tested below are read from the reloaded registration.
            bool isActivated = GetUserRegistration();

            // User ID 99 is shown as locked, IDs above 1 as custom, and anything else (1 or none)
            // as default in red. ProcessReceivedLicense repeats the same three-way rule.
            if (UserRegistration.Current.ID == 99)
            {
                // In the locked branch, the activation item keeps whatever visibility it had. Only
                // the reset item and its separator are hidden.
                this.toolStripMenuItemRegistration.Visible = true;
                this.toolStripSeparator2.Visible = false;
                this.toolStripMenuItemResetSoftwareActivation.Visible = false;
                this.toolStripStatusLabelUserID.Text = "User ID: Locked";
                this.toolStripStatusLabelUserID.ToolTipText = "System Locked";
                this.toolStripStatusLabelUserID.BackColor = SystemColors.Control;
            }
            else if (UserRegistration.Current.ID > 1)
            {
                // The activation item is offered only while the software is not activated. For
                // example, ID 5 while activated shows "User ID: 5" with the activation item
                // hidden.
                this.toolStripMenuItemRegistration.Visible = true;
                this.toolStripMenuItemActivation.Visible = !isActivated;
                this.toolStripStatusLabelUserID.Text = string.Format("User ID: {0}", UserRegistration.Current.ID);
                this.toolStripStatusLabelUserID.ToolTipText = "Custom User ID Number";
                this.toolStripStatusLabelUserID.BackColor = SystemColors.Control;
            }
            else
            {
                // IDs 0 and 1, negative IDs and a null ID all land here. A lifted comparison with
                // a null ID is false for both == 99 and > 1.
                this.toolStripMenuItemRegistration.Visible = true;
                this.toolStripMenuItemActivation.Visible = true;
                this.toolStripStatusLabelUserID.Text = "User ID: Default";
                this.toolStripStatusLabelUserID.ToolTipText = "Default User ID";
                this.toolStripStatusLabelUserID.BackColor = Color.Red;
            }
            // The list's read and browse permissions follow the stored options, which the licence
            // or offline handling may have changed.
            this.calibrationList1.AllowRead = UserRegistration.Current.Options.AllowRead;
            // Browsing for files follows the IncludeLocal option; there is no separate browse
            // setting.
            this.calibrationList1.AllowBrowse = UserRegistration.Current.Options.IncludeLocal;
            this.RefreshEnables();
        }

        /// <summary>
        /// Disables the toolbar and the chip-related menu items while a worker runs. Nothing here
        /// re-enables them; every completion handler that follows calls RefreshEnables to do that.
        /// </summary>
        private void IndicateBusy()
        {
            this.toolStrip1.Enabled = false;
            this.toolStripMenuItemHardwareInfo.Enabled = false;
            this.toolStripMenuItemUpdateFirmware.Enabled = false;
            this.toolStripMenuItemReadECU.Enabled = false;
            this.toolStripMenuItemPrintCalList.Enabled = false;
        }

        /// <summary>
        /// Recomputes every panel and button from the activation and hardware state. Call it after
        /// any change to either, including at the end of each worker.
        /// </summary>
        private void RefreshEnables()
        {
            // Read once so that every panel and button below uses the same activation value.
            bool isActivated = UserRegistration.Current.Activated;

            // Show/hide the panels based on the current state of the overall program...
            this.bootMode1.Visible = Hardware.BootMode;

            // Exactly one of the calibration list, no-hardware and not-activated panels applies at
            // a time. The boot-mode panel may also be shown when connected.
            this.panel1.Visible = isActivated && Hardware.Connected;
            // Dock and z-order are set only on visible panels. When several are visible, the one
            // brought forward last is drawn on top.
            if (this.panel1.Visible)
            {
                this.panel1.Dock = DockStyle.Fill;
                this.panel1.BringToFront();
            }

            // The list and no-hardware panels depend on Connected with opposite values, so at most
            // one of them is visible.
            this.noHardware1.Visible = isActivated && !Hardware.Connected;
            if (this.noHardware1.Visible)
            {
                this.noHardware1.Dock = DockStyle.Fill;
                this.noHardware1.BringToFront();
            }

            // Boot mode is brought forward after the list and no-hardware panels, so in boot mode
            // it covers whichever of them is showing.
            if (this.bootMode1.Visible)
            {
                this.bootMode1.Dock = DockStyle.Fill;
                this.bootMode1.BringToFront();
            }


            // Brought to front last, so when the software is not activated this panel covers the
            // boot-mode panel.
            this.notActivated1.Visible = !isActivated;
            if (this.notActivated1.Visible)
            {
                this.notActivated1.Dock = DockStyle.Fill;
                this.notActivated1.BringToFront();
            }


            // Re-enabled unconditionally. This undoes both IndicateBusy and the toolbar disabling
            // done by the multi-position Program.
            this.toolStrip1.Enabled = true;
            this.toolStripButtonRefresh.Enabled = isActivated;
            this.toolStripMenuItemRefreshCals.Enabled = isActivated;
            // Program is enabled only when at least one position differs from what the chip holds.
            this.toolStripButtonProgram.Enabled = (isActivated && Hardware.Connected && Hardware.GetRequiresEditCount(this.calibrationList1.GetCalibrations()) > 0);
            this.toolStripButtonVerify.Enabled = isActivated && Hardware.Connected;
            // Printing needs a connected chip that is not in boot mode. It does not depend on
            // activation.
            this.toolStripButtonPrintCalList.Enabled = Hardware.Connected && !Hardware.BootMode;
            // Device information and firmware update need only a connection. They stay available
            // while the software is not activated and while the chip is in boot mode.
            this.toolStripMenuItemHardwareInfo.Enabled = Hardware.Connected;
            this.toolStripMenuItemUpdateFirmware.Enabled = Hardware.Connected;
            // The Read ECU menu item and button are not set here. The vehicle-status timer sets
            // them on every tick.
            this.toolStripMenuItemPrintCalList.Enabled = Hardware.Connected && !Hardware.BootMode;

            // Verify and its separator are always hidden, whatever the enable state above.
            this.toolStripButtonVerify.Visible = false;

            this.toolStripSeparator7.Visible = false;
        }

        /// <summary>
        /// Handles connection changes raised by Hardware. On connect outside boot mode, it loads
        /// every position from the chip into the list. While disconnected, it either applies a lock
        /// report or shows the disconnected status. Every path ends in RefreshEnables.
        /// </summary>
        private void Hardware_ConnectedChanged(object sender, EventArgs e)
        {
            // A connection in boot mode changes no rows or labels here. RefreshEnables then shows
            // the boot-mode panel.
            if (Hardware.Connected)
            {
                // Update the lights on the positions.
                if (!Hardware.BootMode)
                {
                    // The message depends on globals.ShowExpanded, which this form reads but never
                    // sets.
                    if (globals.ShowExpanded) this.SetStatusText("Expanded Library Loaded Successfully");
                    else SetStatusText("Standard Library Loaded Successfully");
                    // Fifteen positions are loaded from the chip. The same count is used when
                    // printing the list.
                    for (int p = 0; p < Hardware.PositionCount; p++)
                    {
                        // Each row is replaced by what the chip reports, so any unprogrammed
                        // choice in that row is discarded.
                        this.calibrationList1.SetPosition(p, Hardware.GetCalibrationInfo(p));
                        // Set once for each position in the loop. With a position count of zero,
                        // the serial label is not updated on connect.
                        toolStripStatusLabelChipSerial.Text = "Hydra S/N: " + globals.ChipSerial;
                    }
                }
            }
            else if (globals.Banned)
            {
                // Checked only when the chip is not connected, so a lock report is acted on at the
                // next disconnect notification.
                this.SetStatusText("Hydra Chip Has Been Locked");
                toolStripStatusLabelChipSerial.Text = "Hydra S/N: " + globals.ChipSerial;
                // A chip reported as locked forces user ID 99, turns off local files and persists
                // that. The flag is cleared so this runs only once per lock report.
                UserRegistration.Current.ID = 99;
                // The zero count also makes later offline starts skip the LocalCount branch of
                // ProcessReceivedLicense.
                UserRegistration.Current.Options.LocalCount = 0;
                UserRegistration.Current.Options.IncludeLocal = false;
                UserRegistration.Current.Save();
                globals.Banned = false;
            }
            else
            {
                // Rows are left as they are on disconnect. RefreshEnables hides the list panel
                // instead of clearing it.
                this.SetStatusText("Hydra Disconnected");
                toolStripStatusLabelChipSerial.Text = "Hydra S/N: NA";
            }

            this.RefreshEnables();
        }

        #endregion

        #region Menu

        private void toolStripMenuItemAbout_Click(object sender, EventArgs e)
        {
            this.ShowAbout();
        }

        /// <summary>
        /// The toolbar button and the Help menu item share ShowAbout, so both show the same dialog.
        /// </summary>
        private void toolStripButtonAbout_Click(object sender, EventArgs e)
        {
            this.ShowAbout();
        }

        ///// <summary>
        ///// Displays the about window of the application.
        ///// </summary>
        private void ShowAbout()
        {
            // ShowDialog is modal, so the using block disposes the dialog only after it has
            // closed.
            using (FormAbout dlg = new FormAbout())
            {
                dlg.ShowDialog(this);
            }
        }

        #endregion

        #region Events Processing

        /// <summary>
        /// Opens the calibration picker for one row. The picker receives this.license, which is
        /// null while offline.
        /// </summary>
        private void calibrationList1_PositionEditClicked(object sender, CalibrationPositionEventArgs e)
        {
            using (FormSelectCalibration dlg = new FormSelectCalibration())
            {
                dlg.DisplayCalibrations(this.license);
                // Cancel leaves the row unchanged and skips the refresh.
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    (sender as CalibrationList).SetPosition(e.Position, dlg.SelectedCalibration);
                    // The row may now differ from the chip, so the Program button's enabled state
                    // is recomputed.
                    this.RefreshEnables();
                }
            }
        }

        /// <summary>
        /// Clearing may make the row differ from the chip, so the enables are recomputed
        /// afterwards.
        /// </summary>
        private void calibrationList1_PositionClearClicked(object sender, CalibrationPositionEventArgs e)
        {
            (sender as CalibrationList).ClearPosition(e.Position);
            this.RefreshEnables();
        }

        /// <summary>
        /// Programs just the clicked row through the single-position Program overload.
        /// </summary>
        private void calibrationList1_PositionProgramClicked(object sender, CalibrationPositionEventArgs e)
        {
            this.Program(e.Position);
        }

        /// <summary>
        /// The row's Save action reads that position from the chip to a file through ReadPosition.
        /// </summary>
        private void calibrationList1_PositionSaveClicked(object sender, CalibrationPositionEventArgs e)
        {
            this.ReadPosition(e.Position);
        }

        /// <summary>
        /// Unlike Clear, this reloads the row from the chip, so the row no longer needs programming
        /// and Program may become disabled.
        /// </summary>
        private void calibrationList1_PositionUndoClicked(object sender, CalibrationPositionEventArgs e)
        {
            // Undo restores what the chip currently holds for this position.
            this.calibrationList1.SetPosition(e.Position, Hardware.GetCalibrationInfo(e.Position));
            this.RefreshEnables();
        }

        /// <summary>
        /// Lets the user pick a file for one row. The chosen file is stored as a file-sourced,
        /// unprogrammed entry, the same way a dropped file is.
        /// </summary>
        private void calibrationList1_PositionBrowseClicked(object sender, CalibrationPositionEventArgs e)
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = "Open Calibration File...";
                // IncludeBIN comes from the licence saved by ProcessReceivedLicense, or is forced
                // on in the offline default-user branch.
                if (UserRegistration.Current.Options.IncludeBIN)
                {
                    dialog.Filter = "Calibration Files (*.efu;*.hcf;*.bin)|*.efu;*.hcf;*.bin|All Files|*.*";
                }
                else
                {
                    dialog.Filter = "Calibration Files (*.efu;*.hcf)|*.efu;*.hcf|All Files|*.*";
                }
                // Cancel leaves the row and the enables unchanged.
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    // Browsed and dropped files are stored as unprogrammed file entries, which
                    // makes the position need programming.
                    CalibrationInfo info = new CalibrationInfo()
                    {
                        Source = CalibrationSource.File,
                        FileName = Path.GetFileName(dialog.FileName),
                        Path = Path.GetDirectoryName(dialog.FileName),
                        Programmed = false
                    };
                    (sender as CalibrationList).SetPosition(e.Position, info);
                    // The new entry is unprogrammed, so this normally enables Program.
                    this.RefreshEnables();
                }
            }
        }

        /// <summary>
        /// Only files whose names end in an accepted suffix are stored. For example, "tune.HCF" is
        /// rejected, and "map.bin" is accepted only while IncludeBIN is set.
        /// </summary>
        private void calibrationList1_PositionCalibrationDropped(object sender, CalibrationPositionEventArgs e)
        {
            // Only .efu and .hcf files are accepted, plus .bin when the licence allows binaries.
            // The suffix match is case-sensitive.
            if ((e.Data.EndsWith(".efu")) || (e.Data.EndsWith(".hcf")) || ((UserRegistration.Current.Options.IncludeBIN) && (e.Data.EndsWith(".bin"))))
            {
                // The dropped path is split into folder and name. For example, C:\cals\a.hcf gives
                // Path C:\cals and FileName a.hcf.
                CalibrationInfo info = new CalibrationInfo()
                {
                    Source = CalibrationSource.File,
                    FileName = Path.GetFileName(e.Data),
                    Path = Path.GetDirectoryName(e.Data),
                    Programmed = false
                };
                (sender as CalibrationList).SetPosition(e.Position, info);
                this.RefreshEnables();
            }
            else
            {
                // A rejected file leaves the row unchanged, and no refresh is needed.
                MessageBox.Show("Invalid file.", "Alert");
            }
        }

        #endregion

        #region Main Tool Bar

        /// <summary>
        /// Public, so code outside the form can call it. It only replaces the status label text.
        /// </summary>
        public void SetStatusText(string text)
        {
            toolStripStatusLabelMsg.Text = text;
        }

        /// <summary>
        /// F5 and the Refresh button both run the same fetch.
        /// </summary>
        private void toolStripMenuItemRefreshCals_Click(object sender, EventArgs e)
        {
            RetrieveLicenseFile();
        }

        private void toolStripButtonRefresh_Click(object sender, EventArgs e)
        {
            RetrieveLicenseFile();
        }


        /// <summary>
        /// Starts a background licence fetch only when the software is activated. Otherwise nothing
        /// happens: no dialog opens and this.license keeps its previous value.
        /// </summary>
        private void RetrieveLicenseFile()
        {
            if (UserRegistration.Current.Activated == true)
            {
                // The wait dialog is owned by this form and hidden by its ID in
                // licenseWorker_RunWorkerCompleted.
                WaitDialog.Show(WaitDialogID.RetrievingLicense, this, "Retrieving information from server");
                SetStatusText("Retrieving information from server...");
                RetrieveLicenseFileWorker worker = new RetrieveLicenseFileWorker();
                worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(licenseWorker_RunWorkerCompleted);
                // This assumes an activated registration has an ID, because Value throws on a null
                // ID.
                worker.RunWorkerAsync(UserRegistration.Current.ID.Value);
            }
        }


        /// <summary>
        /// Hides the wait dialog, then passes either the fetched licence or null (offline) to
        /// ProcessReceivedLicense.
        /// </summary>
        private void licenseWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            WaitDialog.Hide(WaitDialogID.RetrievingLicense);
            LicenseFile license = e.Result as LicenseFile;

            // Zero containers counts as offline.
            if (license.Containers.Count > 0)
            {
                // e.Result here is the same object as the local license.
                this.ProcessReceivedLicense(e.Result as LicenseFile);
            }
            else
            {
                this.ProcessReceivedLicense(null);
            }
        }

        /// <summary>
        /// Applies a licence (online) or null (offline). Online, it adopts the server's user ID and
        /// options, saves them and refreshes the registration UI. Offline, it uses one LocalCount;
        /// when none remain, it restricts or loosens the options depending on the user ID.
        /// </summary>
        public void ProcessReceivedLicense(LicenseFile license)
        {
            this.license = license;
            // Must run after the field is assigned, because IsOnline reads the field.
            globals.Online = IsOnline;
            // The lock flag is reset on every refresh, and only the offline non-default branch
            // sets it again.
            globals.LocalFilesLocked = false;
            // Assigned and used only in the online branch.
            Version version;

            if (this.license != null)
            {
                // The online label changes are made first, so they show even if a later step
                // throws.
                toolStripStatusLabelOnline.Image = global::HydraFlash.Properties.Resources.network;
                toolStripStatusLabelOnline.Text = "Online";
                toolStripStatusLabelOnline.ToolTipText = "You are working online";
                this.SetStatusText("Standard Library Loaded Successfully");

                // The server's user ID replaces the local one whenever they differ.
                if (UserRegistration.Current.ID.GetValueOrDefault() != license.UserID)
                {
                    // A null local ID counts as 0 in the test above. It is replaced by any
                    // non-zero server ID, but stays null if the server ID is 0. The change is
                    // persisted by the Save below.
                    UserRegistration.Current.ID = license.UserID;
                }

                // Same three-way rule as RefreshRegistration, which runs again below from the
                // saved registration and sets this label once more.
                if (UserRegistration.Current.ID == 99)
                {
                    toolStripStatusLabelUserID.Text = "User ID: Locked";
                    toolStripStatusLabelUserID.ToolTipText = "System Locked";
                    toolStripStatusLabelUserID.BackColor = SystemColors.Control;
                }
                else if (UserRegistration.Current.ID > 1)
                {
                    toolStripStatusLabelUserID.Text = string.Format("User ID: {0}", UserRegistration.Current.ID);
                    toolStripStatusLabelUserID.ToolTipText = "Custom User ID Number";
                    toolStripStatusLabelUserID.BackColor = SystemColors.Control;
                }
                else
                {
                    toolStripStatusLabelUserID.Text = "User ID: Default";
                    toolStripStatusLabelUserID.ToolTipText = "Default User ID";
                    toolStripStatusLabelUserID.BackColor = Color.Red;
                }

                // All options come from the licence and are persisted, so later offline runs start
                // from the last known server values.
                UserRegistration.Current.Options.IncludeLocal = license.AllowLocalBurns;
                UserRegistration.Current.Options.IncludeBIN = license.IncludeBinary;
                UserRegistration.Current.Options.AllowRead = license.AllowReading;
                UserRegistration.Current.Options.Engineer = license.Engineer;
                UserRegistration.Current.Options.ExpandedLibrary = license.ExpandedLibrary;
                UserRegistration.Current.Options.LocalCount = (short)license.LocalBurnCount;
                // Must come before RefreshRegistration. That method reloads the registration from
                // storage, which would otherwise discard the server ID and options set above.
                UserRegistration.Current.Save();


                // Same version source and caption format as FormMain_Load.
                AssemblyName assemblyName = new AssemblyName(Assembly.GetAssembly(typeof(FormMain)).FullName);
                version = assemblyName.Version;
                // Engineer also decides, in ReadPosition and readWorker_RunWorkerCompleted,
                // whether saved reads are raw .bin or encrypted .hcf.
                if (UserRegistration.Current.Options.Engineer)
                {
                    this.Text = string.Format("HydraFlash by PeltaLio Performance - v{0}.{1}.{2}.{3} - Engineer", version.Major, version.Minor, version.Build, version.Revision);
                }
                else
                {
                    this.Text = string.Format("HydraFlash by PeltaLio Performance - v{0}.{1}.{2}.{3}", version.Major, version.Minor, version.Build, version.Revision);
                }

                // Reloads the just-saved registration, so the menus, the user ID label, the list's
                // permissions and the enables all follow the licence.
                RefreshRegistration();

                if (!string.IsNullOrEmpty(license.Message))
                {
                    // The server sends line breaks as the literal text "\r\n", which is turned
                    // into real newlines here.
                    license.Message = license.Message.Replace("\\r\\n", Environment.NewLine);
                    // The message is passed as a format argument, not as the format, so braces in
                    // the server text appear as typed.
                    MessageBox.Show(string.Format("{0}", license.Message), "HydraFlash Message", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            else
            {
                // The offline label changes do not depend on which of the three branches below
                // runs.
                toolStripStatusLabelOnline.Image = global::HydraFlash.Properties.Resources.messagebox_warning;
                toolStripStatusLabelOnline.Text = "Offline";
                toolStripStatusLabelOnline.ToolTipText = "You are working offline";
                this.SetStatusText("Working Offline");

                // Each offline start with a positive LocalCount uses one count. For example, 3
                // allows three offline sessions before the stricter branch applies.
                if (UserRegistration.Current.Options.LocalCount > 0)
                {
                    // Offline with counts left: the saved options stay as they are, and the list's
                    // permissions are not changed in this branch.
                    MessageBox.Show("You are working in Offline mode.\r\n\r\nThe software will not be able to program a Hydra Chip\r\nwith the standard or expanded library calibrations until\r\na connection with the server is restored.\r\n\r\nTo correct this issue, please ensure that you have an active\r\ninternet connection and then either restart the software, press\r\nthe [F5] key, or click the [Refresh] button.", "Server Connection Unavailable", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    // Decremented and saved at once. For example, a count of 1 becomes 0, and the
                    // next offline start takes one of the two branches below.
                    UserRegistration.Current.Options.LocalCount--;
                    UserRegistration.Current.Save();
                }
                else if (UserRegistration.Current.ID != 1)
                {
                    // Reached when no counts are left and the ID is anything but 1, including a
                    // null ID, because a lifted != with null is true. Reading, local files and
                    // binaries are switched off in memory and on the list; no Save is called in
                    // this branch.
                    MessageBox.Show("We are unable to validate your current User Account status.\r\n\r\nThe software will not be able to program a Hydra Chip until\r\nconnection with the server is restored.\r\n\r\nTo correct this issue, please ensure that you have an active\r\ninternet connection and then either restart the software, press\r\nthe [F5] key, or click the [Refresh] button.", "Server Connection Unavailable", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    UserRegistration.Current.Options.IncludeLocal = false;
                    UserRegistration.Current.Options.IncludeBIN = false;
                    UserRegistration.Current.Options.AllowRead = false;
                    this.calibrationList1.AllowRead = UserRegistration.Current.Options.AllowRead;
                    this.calibrationList1.AllowBrowse = UserRegistration.Current.Options.IncludeLocal;
                    // Published through globals. This form sets it but does not read it.
                    globals.LocalFilesLocked = true;
                }
                else
                {
                    // Default user (ID 1) with no counts left: local files and binaries are
                    // switched on, while AllowRead keeps its stored value.
                    MessageBox.Show("You are working in Offline mode.\r\n\r\nThe software will not be able to program a Hydra Chip\r\nwith the standard or expanded library calibrations until\r\na connection with the server is restored.\r\n\r\nTo correct this issue, please ensure that you have an active\r\ninternet connection and then either restart the software, press\r\nthe [F5] key, or click the [Refresh] button.", "Server Connection Unavailable", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    UserRegistration.Current.Options.IncludeLocal = true;
                    UserRegistration.Current.Options.IncludeBIN = true;
                    this.calibrationList1.AllowRead = UserRegistration.Current.Options.AllowRead;
                    this.calibrationList1.AllowBrowse = UserRegistration.Current.Options.IncludeLocal;
                    globals.LocalFilesLocked = false;
                }

            }
        }

        #endregion

        #region Device Status Timer

        /// <summary>
        /// Runs on the UI thread at the 500 ms interval set in the designer, whether or not a
        /// worker is active.
        /// </summary>
        private void timerVehicleStatus_Tick(object sender, EventArgs e)
        {
            // With no chip connected, the vehicle counts as off, so ECU reading stays disabled.
            bool isVehicleOn = false;

            if (Hardware.Connected)
            {
                // The ignition state is queried on every tick while a chip is connected.
                isVehicleOn = Hardware.GetIsVehicleON();
                toolStripStatusLabelVehicle.Image = (isVehicleOn
                    ? global::HydraFlash.Properties.Resources.blue_on_16
                    : global::HydraFlash.Properties.Resources.blue_off_16);
                toolStripStatusLabelVehicle.ToolTipText = (isVehicleOn
                                                               ? "The target ECU is currently powered ON"
                                                               : "The target ECU is currently powered OFF");
            }

            // Set on every tick, so any other enabling of these two items lasts at most one
            // interval.
            this.toolStripMenuItemReadECU.Enabled = isVehicleOn;
            this.toolStripButtonReadECU.Enabled = isVehicleOn;
        }

        #endregion

        #region Tools Menu

        private void toolStripMenuItemConversions_Click(object sender, EventArgs e)
        {
            using (FormConversions dlg = new FormConversions())
            {
                dlg.ShowDialog(this);
            }

        }

        /// <summary>
        /// Any exception from creating or showing the dialog is reported with a fixed message; its
        /// details are not shown.
        /// </summary>
        private void toolStripMenuItemHardwareInfo_Click(object sender, EventArgs e)
        {
            try
            {
                using (FormViewHardwareInfo dlg = new FormViewHardwareInfo())
                {
                    dlg.ShowDialog(this);
                }
            }
            catch (Exception)
            {
                MessageBox.Show("There was an error retrieving the hardware information", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }


        }

        private void toolStripMenuItemOptions_Click(object sender, EventArgs e)
        {
            using (FormOptions dlg = new FormOptions())
            {
                dlg.ShowDialog(this);
            }
        }

        #endregion

        #region Program Bar

        /// <summary>
        /// Programs every row that needs it, through the parameterless Program overload.
        /// </summary>
        private void toolStripButtonProgram_Click(object sender, EventArgs e)
        {
            this.Program();
        }

        private void toolStripMenuItemUpdateFirmware_Click(object sender, EventArgs e)
        {
            using (FormUpdate dlg = new FormUpdate())
            {
                dlg.ShowDialog(this);
            }
        }

        /// <summary>
        /// Opens the normal update dialog with the same arguments. The item is hidden in the
        /// designer and has a Ctrl+Alt+U shortcut.
        /// </summary>
        private void toolStripMenuItemForceUpdateDeviceFirmware_Click(object sender, EventArgs e)
        {
            this.toolStripMenuItemUpdateFirmware_Click(sender, e);
        }

        #endregion

        #region Help Bar

        private void toolStripMenuItemRegistration_Click(object sender, EventArgs e)
        {
            this.RegisterSoftware();
        }

        /// <summary>
        /// Sends registration data only after an OK from the registration dialog. The worker takes
        /// no argument, and the result is handled in registrationWorker_RunWorkerCompleted.
        /// </summary>
        private void RegisterSoftware()
        {
            using (FormRegistration dialog = new FormRegistration())
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    // The busy state lasts until the completion handler calls RefreshEnables.
                    this.IndicateBusy();
                    // Unlike the licence fetch, this wait dialog is shown without an owner window.
                    WaitDialog.Show(WaitDialogID.Registration, "Sending registration information...");
                    SetStatusText("Sending registration information...");
                    RegistrationWorker worker = new RegistrationWorker();
                    worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(registrationWorker_RunWorkerCompleted);
                    worker.RunWorkerAsync();
                }
            }
        }

        private void registrationWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            WaitDialog.Hide(WaitDialogID.Registration);
            // Called before the result check, so the UI leaves the busy state on success and on
            // failure.
            this.RefreshEnables();
            if (e.Error == null)
            {
                SetStatusText("Sent registration information successfully");
                // -1 is stored once registration has been sent. Activation later sets it back to
                // 1.
                UserRegistration.Current.ReminderCount = -1;
                // Submitted and ReminderCount are saved together in one Save call.
                UserRegistration.Current.Submitted = true;
                UserRegistration.Current.Save();
            }
            else
            {
                SetStatusText("Registration Error");
                // Shows both the outer and the inner exception messages.
                MessageBox.Show(string.Format("{0}\r\n\r\nDetails: {1}", e.Error.Message, e.Error.InnerException.Message), "Registration Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void notActivated1_Activate(object sender, EventArgs e)
        {
            this.ActivateSoftware();

        }

        /// <summary>
        /// The menu item and the not-activated panel both lead to ActivateSoftware.
        /// </summary>
        private void toolStripMenuItemActivation_Click(object sender, EventArgs e)
        {
            this.ActivateSoftware();
        }

        private void toolStripMenuItemReadECU_Click(object sender, EventArgs e)
        {
            this.ReadECU();
        }

        /// <summary>
        /// The toolbar button and the Ctrl+R menu item share ReadECU. The timer enables both only
        /// while the ignition is on.
        /// </summary>
        private void toolStripButtonReadECU_Click(object sender, EventArgs e)
        {
            this.ReadECU();
        }

        private void toolStripButtonPrintCalList_Click(object sender, EventArgs e)
        {
            printCalList(sender, e);
        }

        /// <summary>
        /// The toolbar button and the Ctrl+P menu item share printCalList.
        /// </summary>
        private void toolStripMenuItemPrintCalList_Click(object sender, EventArgs e)
        {
            printCalList(sender, e);
        }

        /// <summary>
        /// Builds plain text from the chip's contents, not from the list's pending choices, and
        /// prints it after the user picks a printer. The enabled state of Program is used as the
        /// test for pending work.
        /// </summary>
        private void printCalList(object sender, EventArgs e)
        {
            // An enabled Program button means some positions are still pending. The printed list
            // would not match the chip, so printing is refused.
            if (this.toolStripButtonProgram.Enabled == true)
            {
                MessageBox.Show(
                    "All currently queued processes must be completed and the chip rogrammed\r\nbefore the calibration list can be printed.\r\n\r\nPlease complete all processes and then select the [Print Cal List] option.",
                    "Print Aborted", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            else
            {
                // Text is appended only after the printer dialog returns OK, so a cancel builds
                // nothing.
                string calListText = "";

                PrintDialog printDialog = new PrintDialog();
                printDialog.PrinterSettings = new System.Drawing.Printing.PrinterSettings();
                // Shown without an owner window. Cancel skips printing, but the dialog is still
                // disposed below.
                if (System.Windows.Forms.DialogResult.OK == printDialog.ShowDialog())
                {
                    calListText += string.Format("PeltaLio Performance" + "\r\n" + "\r\n");
                    calListText += string.Format("Hydra Serial Number: {0}" + "\r\n", globals.ChipSerial);
                    // The firmware line is left out when GetInfo returns null.
                    DRAVERIX.Hardware.HardwareInfo hi = Hardware.GetInfo();
                    if (hi != null)
                    {
                        calListText += string.Format("Hydra Firmware Version: {0}" + "\r\n", hi.FirmwareVersion);
                    }
                    calListText += string.Format("" + "\r\n");
                    // Lines are numbered 01 to 15 for positions 0 to 14.
                    for (int i = 0; i < Hardware.PositionCount; i++)
                    {
                        // A null calibration info marks a blank position. For other positions,
                        // ReadCalibrationHeader decides whether the line says local or server.
                        if (Hardware.GetCalibrationInfo(i) != null)
                        {
                            if (Hardware.ReadCalibrationHeader(i).Source == CalibrationSource.File)
                            {
                                // Each label is zero-padded to two digits; position 0 prints as
                                // "01", and position 9 prints as "10".
                                calListText += string.Format("{0:00} - Local File : {1}" + "\r\n", i + 1,
                                                             Hardware.ReadCalibrationHeader(i).FileName);
                            }
                            else
                            {
                                // A server entry prints the calibration info value itself, so the
                                // text is whatever its ToString returns.
                                calListText += string.Format("{0:00} - Server File: {1}" + "\r\n", i + 1,
                                                             Hardware.GetCalibrationInfo(i));
                            }
                        }
                        else
                        {
                            calListText += string.Format("{0:00} - **BLANK**" + "\r\n", i + 1);
                        }
                    }

                    // A form feed ends the page text.
                    calListText += "\f";
                    // Disposed in the finally block whether printing succeeds or throws.
                    var pd = new System.Drawing.Printing.PrintDocument();
                    try
                    {
                        // Drawing coordinates start at the margins. Margins are in hundredths of
                        // an inch, so 50 is half an inch on each side.
                        pd.OriginAtMargins = true;
                        pd.DefaultPageSettings.Margins.Top = 50;
                        pd.DefaultPageSettings.Margins.Left = 50;
                        pd.DefaultPageSettings.Margins.Right = 50;
                        pd.DefaultPageSettings.Margins.Bottom = 50;
                        // Uses the printer the user chose, not the fresh settings the dialog was
                        // opened with.
                        pd.PrinterSettings = printDialog.PrinterSettings;
                        // All text is drawn on a single page with no continuation. Longer content is
                        // clipped to the printable area.
                        pd.PrintPage += new System.Drawing.Printing.PrintPageEventHandler((sender1, e1) =>
                        {
                            using (Font font = new Font("Arial", 12))
                            {
                                // The layout rectangle starts at the margin origin and takes the
                                // printable area's width and height, so text runs to the right and
                                // bottom within that size.
                                e1.Graphics.DrawString(calListText, font,
                                    Brushes.Black,
                                    new RectangleF(0, 0, pd.DefaultPageSettings.PrintableArea.Width,
                                        pd.DefaultPageSettings.PrintableArea.Height));
                            }
                        });
                        // Print is synchronous and raises PrintPage here. An exception from it or
                        // from the handler is caught below.
                        pd.Print();
                    }
                    catch (Exception ex1)
                    {
                        MessageBox.Show("A printing error occurred\r\n\r\nDetails:\r\n" + ex1.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    finally
                    {
                        pd.Dispose();
                    }
                }
                // Reached after OK and after Cancel alike.
                printDialog.Dispose();
            }
        }

        /// <summary>
        /// Resets the user to the default ID after a Yes, saves, and fetches the licence again so
        /// the options reflect the default user.
        /// </summary>
        private void toolStripMenuItemResetSoftwareActivation_Click(object sender, EventArgs e)
        {

            if (MessageBox.Show("WARNING!!! This will reset the current user activation to \"Default\" and remove any\r\ncustom tunes from the calibration list. In order to restore access to your custom tunes,\r\nyou will need to request a new activation code from PeltaLio Performance.\r\n\r\nAre you sure that you would like to reset your activation?\r\n\r\nSelect [Yes] to reset the activation or [No] to cancel.", "Reset Activation", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
            {
                // ID 1 is the default user. The licence is fetched again, so the options reflect
                // that ID.
                UserRegistration.Current.ID = 1;
                // Saved before the fetch. If the registration is not activated at this point,
                // RetrieveLicenseFile starts nothing.
                UserRegistration.Current.Save();
                MessageBox.Show("The current activation code has been reset.", "Reset Activation Complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
                RetrieveLicenseFile();
            }
        }

        private void toolStripMenuItemRemoteDesktop_Click(object sender, EventArgs e)
        {
            // Process.Start passes the address to the shell, which opens it in the default
            // browser.
            System.Diagnostics.Process.Start("http://rd.gopeltalio.example/");
        }

        private void toolStripMenuItemCheckForUpdates_Click(object sender, EventArgs e)
        {
            System.Diagnostics.Process.Start("http://www.gopeltalio.example/hydraflash/_hydraflash.shtml");
        }

        /// <summary>
        /// Flips the PATS flag in globals and changes the label text and colour to match. The
        /// designer's starting text matches a false flag.
        /// </summary>
        private void toolStripStatusLabelPATS_Click(object sender, EventArgs e)
        {
            // A session-only toggle. It is not saved to settings.
            globals.PATSStatus = !globals.PATSStatus;
            if (globals.PATSStatus)
            {
                toolStripStatusLabelPATS.Text = "PATS Equipped (Click to change)";
                toolStripStatusLabelPATS.ForeColor = Color.Green;
            }
            else
            {
                toolStripStatusLabelPATS.Text = "PATS *NOT* Equipped (Click to change)";
                toolStripStatusLabelPATS.ForeColor = Color.Red;
            }
        }

        #endregion

        #region Designer generated code

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // components is null only if InitializeComponent never ran. The designer-created
            // children of components are released with it.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer-generated layout, best edited through the designer. Code above relies on
        /// several values set here: AutoScaleDimensions of 6×13, the 1140 scroll height of panel1,
        /// the timer's 500 ms interval and Enabled flag, the hidden force-update item, and the list
        /// and form event wiring.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormMain));
            this.menuStrip1 = new System.Windows.Forms.MenuStrip();
            this.fileToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItemPrintCalList = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator10 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripMenuItemExit = new System.Windows.Forms.ToolStripMenuItem();
            this.hydraChipToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItemReadECU = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator6 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripMenuItemHardwareInfo = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItemUpdateFirmware = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItemForceUpdateDeviceFirmware = new System.Windows.Forms.ToolStripMenuItem();
            this.toolsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItemRefreshCals = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItemConversions = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator8 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripMenuItemOptions = new System.Windows.Forms.ToolStripMenuItem();
            this.helpToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItemRemoteDesktop = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripMenuItemActivation = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItemRegistration = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripMenuItemResetSoftwareActivation = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator12 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripMenuItemCheckForUpdates = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator11 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripMenuItemAbout = new System.Windows.Forms.ToolStripMenuItem();
            this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
            this.toolStripStatusLabelMsg = new System.Windows.Forms.ToolStripStatusLabel();
            this.toolStripStatusLabelVehicle = new System.Windows.Forms.ToolStripStatusLabel();
            this.toolStripStatusLabelOnline = new System.Windows.Forms.ToolStripStatusLabel();
            this.statusStrip1 = new System.Windows.Forms.StatusStrip();
            this.toolStripStatusLabelPATS = new System.Windows.Forms.ToolStripStatusLabel();
            this.toolStripStatusLabelChipSerial = new System.Windows.Forms.ToolStripStatusLabel();
            this.toolStripStatusLabelUserID = new System.Windows.Forms.ToolStripStatusLabel();
            this.timerVehicleStatus = new System.Windows.Forms.Timer(this.components);
            this.panel2 = new System.Windows.Forms.Panel();
            this.bootMode1 = new HydraFlash.Controls.ChipBootMode();
            this.noHardware1 = new HydraFlash.Controls.NoHardware();
            this.notActivated1 = new HydraFlash.Controls.NotActivated();
            this.panel1 = new PanelEx();
            this.calibrationList1 = new HydraFlash.Controls.CalibrationList();
            this.toolStrip1 = new ToolStripEx();
            this.toolStripButtonRefresh = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator3 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripButtonProgram = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator4 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripButtonVerify = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator7 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripButtonReadECU = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator5 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripButtonPrintCalList = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator9 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripButtonAbout = new System.Windows.Forms.ToolStripButton();
            this.calibrationFileInfoBindingSource = new System.Windows.Forms.BindingSource(this.components);
            this.calibrationFileInfoBindingSource1 = new System.Windows.Forms.BindingSource(this.components);
            this.menuStrip1.SuspendLayout();
            this.statusStrip1.SuspendLayout();
            this.panel2.SuspendLayout();
            this.panel1.SuspendLayout();
            this.toolStrip1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.calibrationFileInfoBindingSource)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.calibrationFileInfoBindingSource1)).BeginInit();
            this.SuspendLayout();
            // 
            // menuStrip1
            // 
            this.menuStrip1.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.menuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.fileToolStripMenuItem,
            this.hydraChipToolStripMenuItem,
            this.toolsToolStripMenuItem,
            this.helpToolStripMenuItem});
            this.menuStrip1.Location = new System.Drawing.Point(0, 0);
            this.menuStrip1.Name = "menuStrip1";
            this.menuStrip1.Size = new System.Drawing.Size(1049, 24);
            this.menuStrip1.TabIndex = 0;
            this.menuStrip1.Text = "menuStrip1";
            // 
            // fileToolStripMenuItem
            // 
            this.fileToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripMenuItemPrintCalList,
            this.toolStripSeparator10,
            this.toolStripMenuItemExit});
            this.fileToolStripMenuItem.Name = "fileToolStripMenuItem";
            this.fileToolStripMenuItem.Size = new System.Drawing.Size(35, 20);
            this.fileToolStripMenuItem.Text = "&File";
            // 
            // toolStripMenuItemPrintCalList
            // 
            this.toolStripMenuItemPrintCalList.Name = "toolStripMenuItemPrintCalList";
            this.toolStripMenuItemPrintCalList.ShortcutKeys = System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.P;
            this.toolStripMenuItemPrintCalList.Size = new System.Drawing.Size(219, 22);
            this.toolStripMenuItemPrintCalList.Text = "Print Calibration List...";
            this.toolStripMenuItemPrintCalList.Click += new System.EventHandler(this.toolStripMenuItemPrintCalList_Click);
            // 
            // toolStripSeparator10
            // 
            this.toolStripSeparator10.Name = "toolStripSeparator10";
            this.toolStripSeparator10.Size = new System.Drawing.Size(216, 6);
            // 
            // toolStripMenuItemExit
            // 
            this.toolStripMenuItemExit.Name = "toolStripMenuItemExit";
            this.toolStripMenuItemExit.ShortcutKeys = System.Windows.Forms.Keys.Alt | System.Windows.Forms.Keys.F4;
            this.toolStripMenuItemExit.Size = new System.Drawing.Size(219, 22);
            this.toolStripMenuItemExit.Text = "E&xit";
            this.toolStripMenuItemExit.Click += new System.EventHandler(this.toolStripMenuItemExit_Click);
            // 
            // hydraChipToolStripMenuItem
            // 
            this.hydraChipToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripMenuItemReadECU,
            this.toolStripSeparator6,
            this.toolStripMenuItemHardwareInfo,
            this.toolStripMenuItemUpdateFirmware,
            this.toolStripMenuItemForceUpdateDeviceFirmware});
            this.hydraChipToolStripMenuItem.Name = "hydraChipToolStripMenuItem";
            this.hydraChipToolStripMenuItem.Size = new System.Drawing.Size(72, 20);
            this.hydraChipToolStripMenuItem.Text = "Hydra Chip";
            // 
            // toolStripMenuItemReadECU
            // 
            this.toolStripMenuItemReadECU.Name = "toolStripMenuItemReadECU";
            this.toolStripMenuItemReadECU.ShortcutKeys = System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.R;
            this.toolStripMenuItemReadECU.Size = new System.Drawing.Size(293, 22);
            this.toolStripMenuItemReadECU.Text = "Read ECU Memory...";
            this.toolStripMenuItemReadECU.Click += new System.EventHandler(this.toolStripMenuItemReadECU_Click);
            // 
            // toolStripSeparator6
            // 
            this.toolStripSeparator6.Name = "toolStripSeparator6";
            this.toolStripSeparator6.Size = new System.Drawing.Size(290, 6);
            // 
            // toolStripMenuItemHardwareInfo
            // 
            this.toolStripMenuItemHardwareInfo.Name = "toolStripMenuItemHardwareInfo";
            this.toolStripMenuItemHardwareInfo.Size = new System.Drawing.Size(293, 22);
            this.toolStripMenuItemHardwareInfo.Text = "Device Information...";
            this.toolStripMenuItemHardwareInfo.Click += new System.EventHandler(this.toolStripMenuItemHardwareInfo_Click);
            // 
            // toolStripMenuItemUpdateFirmware
            // 
            this.toolStripMenuItemUpdateFirmware.Name = "toolStripMenuItemUpdateFirmware";
            this.toolStripMenuItemUpdateFirmware.ShortcutKeys = System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.U;
            this.toolStripMenuItemUpdateFirmware.Size = new System.Drawing.Size(293, 22);
            this.toolStripMenuItemUpdateFirmware.Text = "Update Device Firmware...";
            this.toolStripMenuItemUpdateFirmware.Click += new System.EventHandler(this.toolStripMenuItemUpdateFirmware_Click);
            // 
            // toolStripMenuItemForceUpdateDeviceFirmware
            // 
            this.toolStripMenuItemForceUpdateDeviceFirmware.Name = "toolStripMenuItemForceUpdateDeviceFirmware";
            this.toolStripMenuItemForceUpdateDeviceFirmware.ShortcutKeys = System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.Alt | System.Windows.Forms.Keys.U;
            this.toolStripMenuItemForceUpdateDeviceFirmware.Size = new System.Drawing.Size(293, 22);
            this.toolStripMenuItemForceUpdateDeviceFirmware.Text = "Force Update Device Firmware...";
            this.toolStripMenuItemForceUpdateDeviceFirmware.Visible = false;
            this.toolStripMenuItemForceUpdateDeviceFirmware.Click += new System.EventHandler(this.toolStripMenuItemForceUpdateDeviceFirmware_Click);
            // 
            // toolsToolStripMenuItem
            // 
            this.toolsToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripMenuItemRefreshCals,
            this.toolStripMenuItemConversions,
            this.toolStripSeparator8,
            this.toolStripMenuItemOptions});
            this.toolsToolStripMenuItem.Name = "toolsToolStripMenuItem";
            this.toolsToolStripMenuItem.Size = new System.Drawing.Size(44, 20);
            this.toolsToolStripMenuItem.Text = "Tools";
            // 
            // toolStripMenuItemRefreshCals
            // 
            this.toolStripMenuItemRefreshCals.Image = ((System.Drawing.Image)(resources.GetObject("toolStripMenuItemRefreshCals.Image")));
            this.toolStripMenuItemRefreshCals.Name = "toolStripMenuItemRefreshCals";
            this.toolStripMenuItemRefreshCals.ShortcutKeys = System.Windows.Forms.Keys.F5;
            this.toolStripMenuItemRefreshCals.Size = new System.Drawing.Size(236, 22);
            this.toolStripMenuItemRefreshCals.Text = "Refresh Available Calibrations";
            this.toolStripMenuItemRefreshCals.Click += new System.EventHandler(this.toolStripMenuItemRefreshCals_Click);
            // 
            // toolStripMenuItemConversions
            // 
            this.toolStripMenuItemConversions.Name = "toolStripMenuItemConversions";
            this.toolStripMenuItemConversions.Size = new System.Drawing.Size(236, 22);
            this.toolStripMenuItemConversions.Text = "Box/HEX Conversion";
            this.toolStripMenuItemConversions.Click += new System.EventHandler(this.toolStripMenuItemConversions_Click);
            // 
            // toolStripSeparator8
            // 
            this.toolStripSeparator8.Name = "toolStripSeparator8";
            this.toolStripSeparator8.Size = new System.Drawing.Size(233, 6);
            // 
            // toolStripMenuItemOptions
            // 
            this.toolStripMenuItemOptions.Name = "toolStripMenuItemOptions";
            this.toolStripMenuItemOptions.Size = new System.Drawing.Size(236, 22);
            this.toolStripMenuItemOptions.Text = "Options...";
            this.toolStripMenuItemOptions.Click += new System.EventHandler(this.toolStripMenuItemOptions_Click);
            // 
            // helpToolStripMenuItem
            // 
            this.helpToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripMenuItemRemoteDesktop,
            this.toolStripSeparator1,
            this.toolStripMenuItemActivation,
            this.toolStripMenuItemRegistration,
            this.toolStripSeparator2,
            this.toolStripMenuItemResetSoftwareActivation,
            this.toolStripSeparator12,
            this.toolStripMenuItemCheckForUpdates,
            this.toolStripSeparator11,
            this.toolStripMenuItemAbout});
            this.helpToolStripMenuItem.Name = "helpToolStripMenuItem";
            this.helpToolStripMenuItem.Size = new System.Drawing.Size(40, 20);
            this.helpToolStripMenuItem.Text = "&Help";
            // 
            // toolStripMenuItemRemoteDesktop
            // 
            this.toolStripMenuItemRemoteDesktop.Name = "toolStripMenuItemRemoteDesktop";
            this.toolStripMenuItemRemoteDesktop.ShortcutKeys = System.Windows.Forms.Keys.F9;
            this.toolStripMenuItemRemoteDesktop.Size = new System.Drawing.Size(213, 22);
            this.toolStripMenuItemRemoteDesktop.Text = "Remote Desktop Support";
            this.toolStripMenuItemRemoteDesktop.ToolTipText = "Initialize a Remote Desktop Session (CALL FIRST)";
            this.toolStripMenuItemRemoteDesktop.Click += new System.EventHandler(this.toolStripMenuItemRemoteDesktop_Click);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(210, 6);
            // 
            // toolStripMenuItemActivation
            // 
            this.toolStripMenuItemActivation.Name = "toolStripMenuItemActivation";
            this.toolStripMenuItemActivation.ShortcutKeys = System.Windows.Forms.Keys.F10;
            this.toolStripMenuItemActivation.Size = new System.Drawing.Size(213, 22);
            this.toolStripMenuItemActivation.Text = "Activate Software";
            this.toolStripMenuItemActivation.Click += new System.EventHandler(this.toolStripMenuItemActivation_Click);
            // 
            // toolStripMenuItemRegistration
            // 
            this.toolStripMenuItemRegistration.Name = "toolStripMenuItemRegistration";
            this.toolStripMenuItemRegistration.ShortcutKeys = System.Windows.Forms.Keys.F11;
            this.toolStripMenuItemRegistration.Size = new System.Drawing.Size(213, 22);
            this.toolStripMenuItemRegistration.Text = "Registration";
            this.toolStripMenuItemRegistration.Click += new System.EventHandler(this.toolStripMenuItemRegistration_Click);
            // 
            // toolStripSeparator2
            // 
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            this.toolStripSeparator2.Size = new System.Drawing.Size(210, 6);
            // 
            // toolStripMenuItemResetSoftwareActivation
            // 
            this.toolStripMenuItemResetSoftwareActivation.Name = "toolStripMenuItemResetSoftwareActivation";
            this.toolStripMenuItemResetSoftwareActivation.Size = new System.Drawing.Size(213, 22);
            this.toolStripMenuItemResetSoftwareActivation.Text = "Reset Software Activation";
            this.toolStripMenuItemResetSoftwareActivation.ToolTipText = "Reset the current USER ID to the Default ID";
            this.toolStripMenuItemResetSoftwareActivation.Click += new System.EventHandler(this.toolStripMenuItemResetSoftwareActivation_Click);
            // 
            // toolStripSeparator12
            // 
            this.toolStripSeparator12.Name = "toolStripSeparator12";
            this.toolStripSeparator12.Size = new System.Drawing.Size(210, 6);
            // 
            // toolStripMenuItemCheckForUpdates
            // 
            this.toolStripMenuItemCheckForUpdates.Name = "toolStripMenuItemCheckForUpdates";
            this.toolStripMenuItemCheckForUpdates.ShortcutKeys = System.Windows.Forms.Keys.F12;
            this.toolStripMenuItemCheckForUpdates.Size = new System.Drawing.Size(213, 22);
            this.toolStripMenuItemCheckForUpdates.Text = "Check for Updates...";
            this.toolStripMenuItemCheckForUpdates.Click += new System.EventHandler(this.toolStripMenuItemCheckForUpdates_Click);
            // 
            // toolStripSeparator11
            // 
            this.toolStripSeparator11.Name = "toolStripSeparator11";
            this.toolStripSeparator11.Size = new System.Drawing.Size(210, 6);
            // 
            // toolStripMenuItemAbout
            // 
            this.toolStripMenuItemAbout.Image = ((System.Drawing.Image)(resources.GetObject("toolStripMenuItemAbout.Image")));
            this.toolStripMenuItemAbout.Name = "toolStripMenuItemAbout";
            this.toolStripMenuItemAbout.ShortcutKeys = System.Windows.Forms.Keys.F1;
            this.toolStripMenuItemAbout.Size = new System.Drawing.Size(213, 22);
            this.toolStripMenuItemAbout.Text = "About HydraFlash";
            this.toolStripMenuItemAbout.Click += new System.EventHandler(this.toolStripMenuItemAbout_Click);
            // 
            // toolStripStatusLabelMsg
            // 
            this.toolStripStatusLabelMsg.Name = "toolStripStatusLabelMsg";
            this.toolStripStatusLabelMsg.Size = new System.Drawing.Size(294, 17);
            this.toolStripStatusLabelMsg.Spring = true;
            this.toolStripStatusLabelMsg.Text = "Ready";
            this.toolStripStatusLabelMsg.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // toolStripStatusLabelVehicle
            // 
            this.toolStripStatusLabelVehicle.AutoSize = false;
            this.toolStripStatusLabelVehicle.BorderSides = System.Windows.Forms.ToolStripStatusLabelBorderSides.Left;
            this.toolStripStatusLabelVehicle.Image = ((System.Drawing.Image)(resources.GetObject("toolStripStatusLabelVehicle.Image")));
            this.toolStripStatusLabelVehicle.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.toolStripStatusLabelVehicle.Name = "toolStripStatusLabelVehicle";
            this.toolStripStatusLabelVehicle.Size = new System.Drawing.Size(120, 17);
            this.toolStripStatusLabelVehicle.Text = "Vehicle Key: ";
            this.toolStripStatusLabelVehicle.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.toolStripStatusLabelVehicle.TextImageRelation = System.Windows.Forms.TextImageRelation.TextBeforeImage;
            this.toolStripStatusLabelVehicle.ToolTipText = "The target ECU is currently powered OFF";
            // 
            // toolStripStatusLabelOnline
            // 
            this.toolStripStatusLabelOnline.AutoSize = false;
            this.toolStripStatusLabelOnline.BorderSides = System.Windows.Forms.ToolStripStatusLabelBorderSides.Left;
            this.toolStripStatusLabelOnline.Image = global::HydraFlash.Properties.Resources.messagebox_warning;
            this.toolStripStatusLabelOnline.ImageAlign = System.Drawing.ContentAlignment.TopCenter;
            this.toolStripStatusLabelOnline.Name = "toolStripStatusLabelOnline";
            this.toolStripStatusLabelOnline.Size = new System.Drawing.Size(120, 17);
            this.toolStripStatusLabelOnline.Text = "Offline";
            this.toolStripStatusLabelOnline.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // statusStrip1
            // 
            this.statusStrip1.AllowMerge = false;
            this.statusStrip1.AutoSize = false;
            this.statusStrip1.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripStatusLabelMsg,
            this.toolStripStatusLabelVehicle,
            this.toolStripStatusLabelOnline,
            this.toolStripStatusLabelPATS,
            this.toolStripStatusLabelChipSerial,
            this.toolStripStatusLabelUserID});
            this.statusStrip1.Location = new System.Drawing.Point(0, 448);
            this.statusStrip1.Name = "statusStrip1";
            this.statusStrip1.ShowItemToolTips = true;
            this.statusStrip1.Size = new System.Drawing.Size(1049, 22);
            this.statusStrip1.TabIndex = 1;
            this.statusStrip1.Text = "statusStrip1";
            // 
            // toolStripStatusLabelPATS
            // 
            this.toolStripStatusLabelPATS.AutoSize = false;
            this.toolStripStatusLabelPATS.BorderSides = System.Windows.Forms.ToolStripStatusLabelBorderSides.Left;
            this.toolStripStatusLabelPATS.ForeColor = System.Drawing.Color.Red;
            this.toolStripStatusLabelPATS.Name = "toolStripStatusLabelPATS";
            this.toolStripStatusLabelPATS.Size = new System.Drawing.Size(220, 17);
            this.toolStripStatusLabelPATS.Text = "PATS *NOT* Equipped (Click to change)";
            this.toolStripStatusLabelPATS.ToolTipText = "Click to change whether or not vehicle is equipped with PATS (Passive Anti-Theft)";
            this.toolStripStatusLabelPATS.Click += new System.EventHandler(this.toolStripStatusLabelPATS_Click);
            // 
            // toolStripStatusLabelChipSerial
            // 
            this.toolStripStatusLabelChipSerial.AutoSize = false;
            this.toolStripStatusLabelChipSerial.BorderSides = System.Windows.Forms.ToolStripStatusLabelBorderSides.Left;
            this.toolStripStatusLabelChipSerial.Name = "toolStripStatusLabelChipSerial";
            this.toolStripStatusLabelChipSerial.Size = new System.Drawing.Size(140, 17);
            this.toolStripStatusLabelChipSerial.Text = "Hydra S/N: NA";
            this.toolStripStatusLabelChipSerial.ToolTipText = "The unique Serial Number of the Hydra Chip";
            // 
            // toolStripStatusLabelUserID
            // 
            this.toolStripStatusLabelUserID.AutoSize = false;
            this.toolStripStatusLabelUserID.BorderSides = System.Windows.Forms.ToolStripStatusLabelBorderSides.Left;
            this.toolStripStatusLabelUserID.ImageAlign = System.Drawing.ContentAlignment.TopCenter;
            this.toolStripStatusLabelUserID.Name = "toolStripStatusLabelUserID";
            this.toolStripStatusLabelUserID.Size = new System.Drawing.Size(140, 17);
            this.toolStripStatusLabelUserID.Text = "User ID: 0";
            // 
            // timerVehicleStatus
            // 
            this.timerVehicleStatus.Enabled = true;
            this.timerVehicleStatus.Interval = 500;
            this.timerVehicleStatus.Tick += new System.EventHandler(this.timerVehicleStatus_Tick);
            // 
            // panel2
            // 
            this.panel2.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.panel2.Controls.Add(this.toolStrip1);
            this.panel2.Dock = System.Windows.Forms.DockStyle.Left;
            this.panel2.Location = new System.Drawing.Point(0, 24);
            this.panel2.Name = "panel2";
            this.panel2.Size = new System.Drawing.Size(111, 424);
            this.panel2.TabIndex = 10;
            // 
            // bootMode1
            // 
            this.bootMode1.AutoSize = true;
            this.bootMode1.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.bootMode1.BackColor = System.Drawing.Color.DarkRed;
            this.bootMode1.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bootMode1.Location = new System.Drawing.Point(471, 2);
            this.bootMode1.Name = "bootMode1";
            this.bootMode1.Size = new System.Drawing.Size(292, 55);
            this.bootMode1.TabIndex = 11;
            this.bootMode1.Visible = false;
            // 
            // noHardware1
            // 
            this.noHardware1.AutoSize = true;
            this.noHardware1.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.noHardware1.BackColor = System.Drawing.Color.Transparent;
            this.noHardware1.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.noHardware1.Location = new System.Drawing.Point(526, 2);
            this.noHardware1.Name = "noHardware1";
            this.noHardware1.Size = new System.Drawing.Size(388, 55);
            this.noHardware1.TabIndex = 2;
            this.noHardware1.Visible = false;
            // 
            // notActivated1
            // 
            this.notActivated1.AutoSize = true;
            this.notActivated1.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.notActivated1.BackColor = System.Drawing.Color.WhiteSmoke;
            this.notActivated1.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.notActivated1.Location = new System.Drawing.Point(649, 2);
            this.notActivated1.Name = "notActivated1";
            this.notActivated1.Size = new System.Drawing.Size(328, 91);
            this.notActivated1.TabIndex = 1;
            this.notActivated1.Visible = false;
            this.notActivated1.Activate += new System.EventHandler(this.notActivated1_Activate);
            // 
            // panel1
            // 
            this.panel1.AutoScroll = true;
            this.panel1.AutoScrollMinSize = new System.Drawing.Size(0, 1140);
            this.panel1.AutoSize = true;
            this.panel1.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.panel1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.panel1.Controls.Add(this.calibrationList1);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel1.Location = new System.Drawing.Point(111, 24);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(938, 424);
            this.panel1.TabIndex = 8;
            // 
            // calibrationList1
            // 
            this.calibrationList1.AllowBrowse = true;
            this.calibrationList1.AllowDrop = true;
            this.calibrationList1.AllowRead = true;
            this.calibrationList1.AutoSize = true;
            this.calibrationList1.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.calibrationList1.BackColor = System.Drawing.SystemColors.Window;
            this.calibrationList1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.calibrationList1.Location = new System.Drawing.Point(0, 0);
            this.calibrationList1.Name = "calibrationList1";
            this.calibrationList1.Size = new System.Drawing.Size(919, 1140);
            this.calibrationList1.TabIndex = 0;
            this.calibrationList1.PositionEditClicked += new HydraFlash.Controls.CalibrationPositionEventHandler(this.calibrationList1_PositionEditClicked);
            this.calibrationList1.PositionClearClicked += new HydraFlash.Controls.CalibrationPositionEventHandler(this.calibrationList1_PositionClearClicked);
            this.calibrationList1.PositionProgramClicked += new HydraFlash.Controls.CalibrationPositionEventHandler(this.calibrationList1_PositionProgramClicked);
            this.calibrationList1.PositionSaveClicked += new HydraFlash.Controls.CalibrationPositionEventHandler(this.calibrationList1_PositionSaveClicked);
            this.calibrationList1.PositionUndoClicked += new HydraFlash.Controls.CalibrationPositionEventHandler(this.calibrationList1_PositionUndoClicked);
            this.calibrationList1.PositionBrowseClicked += new HydraFlash.Controls.CalibrationPositionEventHandler(this.calibrationList1_PositionBrowseClicked);
            this.calibrationList1.PositionCalibrationDropped += new HydraFlash.Controls.CalibrationPositionEventHandler(this.calibrationList1_PositionCalibrationDropped);
            // 
            // toolStrip1
            // 
            this.toolStrip1.AutoSize = false;
            this.toolStrip1.CanOverflow = false;
            this.toolStrip1.Dock = System.Windows.Forms.DockStyle.Left;
            this.toolStrip1.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.toolStrip1.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
            this.toolStrip1.ImageScalingSize = new System.Drawing.Size(32, 32);
            this.toolStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripButtonRefresh,
            this.toolStripSeparator3,
            this.toolStripButtonProgram,
            this.toolStripSeparator4,
            this.toolStripButtonVerify,
            this.toolStripSeparator7,
            this.toolStripButtonReadECU,
            this.toolStripSeparator5,
            this.toolStripButtonPrintCalList,
            this.toolStripSeparator9,
            this.toolStripButtonAbout});
            this.toolStrip1.Location = new System.Drawing.Point(0, 0);
            this.toolStrip1.Name = "toolStrip1";
            this.toolStrip1.Padding = new System.Windows.Forms.Padding(5, 0, 5, 0);
            this.toolStrip1.Size = new System.Drawing.Size(109, 422);
            this.toolStrip1.Stretch = true;
            this.toolStrip1.TabIndex = 0;
            this.toolStrip1.Text = "toolStrip1";
            // 
            // toolStripButtonRefresh
            // 
            this.toolStripButtonRefresh.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButtonRefresh.Image")));
            this.toolStripButtonRefresh.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.toolStripButtonRefresh.Name = "toolStripButtonRefresh";
            this.toolStripButtonRefresh.Size = new System.Drawing.Size(98, 49);
            this.toolStripButtonRefresh.Text = "Refresh Server";
            this.toolStripButtonRefresh.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageAboveText;
            this.toolStripButtonRefresh.ToolTipText = "Refresh the list of available calibration files";
            this.toolStripButtonRefresh.Click += new System.EventHandler(this.toolStripButtonRefresh_Click);
            // 
            // toolStripSeparator3
            // 
            this.toolStripSeparator3.Name = "toolStripSeparator3";
            this.toolStripSeparator3.Size = new System.Drawing.Size(98, 6);
            // 
            // toolStripButtonProgram
            // 
            this.toolStripButtonProgram.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButtonProgram.Image")));
            this.toolStripButtonProgram.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.toolStripButtonProgram.Name = "toolStripButtonProgram";
            this.toolStripButtonProgram.Size = new System.Drawing.Size(98, 49);
            this.toolStripButtonProgram.Text = "Program";
            this.toolStripButtonProgram.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageAboveText;
            this.toolStripButtonProgram.ToolTipText = "Program all of the positions that require programming";
            this.toolStripButtonProgram.Click += new System.EventHandler(this.toolStripButtonProgram_Click);
            // 
            // toolStripSeparator4
            // 
            this.toolStripSeparator4.Name = "toolStripSeparator4";
            this.toolStripSeparator4.Size = new System.Drawing.Size(98, 6);
            // 
            // toolStripButtonVerify
            // 
            this.toolStripButtonVerify.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButtonVerify.Image")));
            this.toolStripButtonVerify.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.toolStripButtonVerify.Name = "toolStripButtonVerify";
            this.toolStripButtonVerify.Size = new System.Drawing.Size(98, 49);
            this.toolStripButtonVerify.Text = "Verify";
            this.toolStripButtonVerify.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageAboveText;
            // 
            // toolStripSeparator7
            // 
            this.toolStripSeparator7.Name = "toolStripSeparator7";
            this.toolStripSeparator7.Size = new System.Drawing.Size(98, 6);
            // 
            // toolStripButtonReadECU
            // 
            this.toolStripButtonReadECU.Image = global::HydraFlash.Properties.Resources.eec_mod;
            this.toolStripButtonReadECU.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.toolStripButtonReadECU.Name = "toolStripButtonReadECU";
            this.toolStripButtonReadECU.Size = new System.Drawing.Size(98, 49);
            this.toolStripButtonReadECU.Text = "Read ECU";
            this.toolStripButtonReadECU.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageAboveText;
            this.toolStripButtonReadECU.Click += new System.EventHandler(this.toolStripButtonReadECU_Click);
            // 
            // toolStripSeparator5
            // 
            this.toolStripSeparator5.Name = "toolStripSeparator5";
            this.toolStripSeparator5.Size = new System.Drawing.Size(98, 6);
            // 
            // toolStripButtonPrintCalList
            // 
            this.toolStripButtonPrintCalList.Image = global::HydraFlash.Properties.Resources.printer;
            this.toolStripButtonPrintCalList.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.toolStripButtonPrintCalList.Name = "toolStripButtonPrintCalList";
            this.toolStripButtonPrintCalList.Size = new System.Drawing.Size(98, 49);
            this.toolStripButtonPrintCalList.Text = "Print Cal List";
            this.toolStripButtonPrintCalList.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageAboveText;
            this.toolStripButtonPrintCalList.ToolTipText = "Print current calibration position list";
            this.toolStripButtonPrintCalList.Click += new System.EventHandler(this.toolStripButtonPrintCalList_Click);
            // 
            // toolStripSeparator9
            // 
            this.toolStripSeparator9.Name = "toolStripSeparator9";
            this.toolStripSeparator9.Size = new System.Drawing.Size(98, 6);
            // 
            // toolStripButtonAbout
            // 
            this.toolStripButtonAbout.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButtonAbout.Image")));
            this.toolStripButtonAbout.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.toolStripButtonAbout.Name = "toolStripButtonAbout";
            this.toolStripButtonAbout.Size = new System.Drawing.Size(98, 49);
            this.toolStripButtonAbout.Text = "About";
            this.toolStripButtonAbout.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageAboveText;
            this.toolStripButtonAbout.ToolTipText = "View information about the HydraFlash application";
            this.toolStripButtonAbout.Click += new System.EventHandler(this.toolStripButtonAbout_Click);
            // 
            // calibrationFileInfoBindingSource
            // 
            this.calibrationFileInfoBindingSource.DataSource = typeof(CalibrationInfo);
            // 
            // calibrationFileInfoBindingSource1
            // 
            this.calibrationFileInfoBindingSource1.DataSource = typeof(CalibrationInfo);
            // 
            // FormMain
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.Control;
            this.ClientSize = new System.Drawing.Size(1049, 470);
            this.Controls.Add(this.bootMode1);
            this.Controls.Add(this.noHardware1);
            this.Controls.Add(this.notActivated1);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.panel2);
            this.Controls.Add(this.menuStrip1);
            this.Controls.Add(this.statusStrip1);
            this.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MainMenuStrip = this.menuStrip1;
            this.Margin = new System.Windows.Forms.Padding(2, 3, 2, 3);
            this.MinimumSize = new System.Drawing.Size(300, 200);
            this.Name = "FormMain";
            this.Text = "HydraFlash";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.FormMain_FormClosing);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.FormMain_FormClosed);
            this.Load += new System.EventHandler(this.FormMain_Load);
            this.Shown += new System.EventHandler(this.FormMain_Shown);
            this.menuStrip1.ResumeLayout(false);
            this.menuStrip1.PerformLayout();
            this.statusStrip1.ResumeLayout(false);
            this.statusStrip1.PerformLayout();
            this.panel2.ResumeLayout(false);
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.toolStrip1.ResumeLayout(false);
            this.toolStrip1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.calibrationFileInfoBindingSource)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.calibrationFileInfoBindingSource1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        #region Hardware Programming

        /// <summary>
        /// Reached from the not-activated panel and the Activate menu item. After the network check
        /// and an OK from the dialog, the code is sent on a worker, and the result arrives in
        /// activationWorker_RunWorkerCompleted.
        /// </summary>
        private void ActivateSoftware()
        {
            // Loops until a network is detected or the user cancels. No activation dialog opens
            // while offline.
            while (!WebServer.IsNetworkAvailable)
            {
                if (MessageBox.Show("There was no network connectivity detected.\r\nPlease connect to an internet accessible network and try again.", "No Network", MessageBoxButtons.RetryCancel, MessageBoxIcon.Error) == DialogResult.Cancel)
                {
                    return;
                }
            }

            // Opened only once a network is available. Cancel leaves everything unchanged.
            using (FormActivate dialog = new FormActivate())
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    this.IndicateBusy();
                    WaitDialog.Show(WaitDialogID.Activation, "Activating software...");
                    SetStatusText("Activating software...");
                    ActivationWorker worker = new ActivationWorker();
                    worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(activationWorker_RunWorkerCompleted);
                    // The code is read from the dialog before the using block disposes it.
                    worker.RunWorkerAsync(dialog.ActivationCode);
                }
            }
        }

        private void activationWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            WaitDialog.Hide(WaitDialogID.Activation);
            // RefreshEnables comes before the error check, so the UI leaves the busy state on
            // success and on failure.
            this.RefreshEnables();
            if (e.Error == null)
            {
                SetStatusText("Software activated");
                // Registration is reloaded first so Activated reflects the new code before the
                // licence is fetched.
                this.RefreshRegistration();
                // If the new code does not give an activated registration, no licence is fetched,
                // but the reminder values below are still reset.
                if (UserRegistration.Current.Activated)
                {
                    RetrieveLicenseFile();
                }
                // The reminder count and the submitted flag are reset for the new activation and
                // persisted together.
                UserRegistration.Current.ReminderCount = 1;
                UserRegistration.Current.Submitted = false;
                UserRegistration.Current.Save();
            }
            else
            {
                SetStatusText("Activation Error");
                // Shows both the outer and the inner exception messages; the registration is
                // neither reloaded nor changed.
                MessageBox.Show(string.Format("{0}\r\n\r\nDetails: {1}", e.Error.Message, e.Error.InnerException.Message), "Activation Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Programs every row that differs from the chip. Unlike the single-position overload, it
        /// disables only the toolbar and the Program button, not the chip-related menu items.
        /// </summary>
        private void Program()
        {
            // Same ignition gate as the single-position overload. Cancel leaves everything
            // untouched.
            while (Hardware.GetIsVehicleON())
            {
                // Retry checks the ignition again and repeats the warning while the vehicle is
                // still on.
                if (!this.WarnAboutECUPower())
                {
                    return;
                }
            }

            // This check and the worker each take their own snapshot of the list.
            if (Hardware.GetRequiresEditCount(calibrationList1.GetCalibrations()) > 0)
            {
                SetStatusText("Programming...");

                // StatusDialog is a single dialog shared with the reads.
                // programWorker_RunWorkerCompleted hides it.
                StatusDialog.Show(this);
                StatusDialog.SetTitle("Programming Calibrations...");
                StatusDialog.SetWarning("Warning! Do not disconnect the Hydra Chip or interrupt the programming operation.");

                // Prevent the user from trying to do anything else while the process is active.
                this.toolStrip1.Enabled = false;
                // Both are restored by the RefreshEnables call in the completion handler.
                this.toolStripButtonProgram.Enabled = false;

                // The worker decides which rows in the snapshot to write and reports them in its
                // result.
                ProgramWorker worker = new ProgramWorker(this.calibrationList1.GetCalibrations());
                worker.ProgressChanged += new ProgressChangedEventHandler(this.programWorker_ProgressChanged);
                worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.programWorker_RunWorkerCompleted);
                worker.RunWorkerAsync();
            }
            else
            {
                MessageBox.Show("There are no positions that require programming", "Notice", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Returns true only for Retry. Callers loop on the ignition state, so Retry while it is
        /// still on shows this warning again.
        /// </summary>
        private bool WarnAboutECUPower()
        {
            DialogResult result = MessageBox.Show("The Hydra Chip cannot be accessed while the Ignition Key is turned [ON].\r\n\r\nPlease turn the Ignition Key to the [OFF] position and retry.", "Ignition [ON] Warning", MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning);

            return result == DialogResult.Retry;
        }

        private void Program(int position)
        {
            // Reprompts until the ignition is off or the user cancels. The chip cannot be accessed
            // while the vehicle is on.
            while (Hardware.GetIsVehicleON())
            {
                if (!this.WarnAboutECUPower())
                {
                    return;
                }
            }

            // Indexed by position, so position must lie within the list's range.
            CalibrationInfo?[] calibrations = this.calibrationList1.GetCalibrations();

            // Only this position is checked. An unchanged position shows a notice and starts no
            // worker.
            if (Hardware.RequiresEdit(position, calibrations[position]))
            {
                SetStatusText("Programming...");

                StatusDialog.Show(this);
                StatusDialog.SetTitle("Programming Calibrations...");
                StatusDialog.SetWarning("Warning! Do not disconnect the Hydra Chip or interrupt the programming operation.");

                // Prevent the user from trying to do anything else while the process is active.
                this.IndicateBusy();

                // Gets only this row's entry. Its result drives the same completion handler as the
                // multi-position overload.
                ProgramWorker worker = new ProgramWorker(position, calibrations[position]);
                worker.ProgressChanged += new ProgressChangedEventHandler(this.programWorker_ProgressChanged);
                worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.programWorker_RunWorkerCompleted);
                worker.RunWorkerAsync();
            }
            else
            {
                MessageBox.Show("The specified position does not require any programming", "Notice", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        private void programWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // The worker's UserState must be a ProgramWorkerStatus, or this cast throws.
            ProgramWorkerStatus status = (ProgramWorkerStatus)e.UserState;

            // The bar and the message show the same percentage.
            StatusDialog.SetPercentProgress(e.ProgressPercentage);
            // ProcessingPosition is zero-based, so it is shown plus one. For example, 0 of 4 reads
            // "1 of 4".
            StatusDialog.SetMessage(string.Format("Processing calibration {0} of {1}...   ({2:0}% Complete)", status.ProcessingPosition + 1, status.PositionsToProcess, e.ProgressPercentage));
        }

        private void programWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Hidden before anything else, so result handling and error boxes appear without the
            // status dialog.
            StatusDialog.Hide();
            if (e.Error == null)
            {
                SetStatusText("Programmed completed successfully");
                // The worker returns the positions it wrote. Only those rows are reloaded from the
                // chip, so rows it did not reach keep their pending state.
                int[] processed = e.Result as int[];
                // Expects the worker's result to be an int array of the positions it wrote.
                foreach (int position in processed)
                {
                    this.calibrationList1.SetPosition(position, Hardware.GetCalibrationInfo(position));
                }
            }
            else
            {
                this.SetStatusText("Programming error");
                // Rows are not reloaded on error, so they keep showing their pending choices.
                MessageBox.Show("An error occurred while programming\r\n\r\nDetails:\r\n" + e.Error.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            (sender as BackgroundWorker).Dispose();

            // Runs on success and on failure alike, so the toolbar is re-enabled even after an
            // error.
            this.RefreshEnables();
        }

        /// <summary>
        /// Saves one position from the chip to a file. The target name is derived from the row's
        /// file name; the worker reads the position, and readWorker_RunWorkerCompleted writes the
        /// bytes, raw or encrypted.
        /// </summary>
        private void ReadPosition(int position)
        {
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Title = "Save Calibration File As...";
                if (UserRegistration.Current.Options.Engineer)
                {
                    // Engineer users save .bin. For example, "tune.hcf" is offered as "tune.bin".
                    dialog.DefaultExt = ".bin";
                    dialog.Filter = "Calibration Files (*.bin)|*.bin|All Files|*.*";
                    // Value throws if the position is empty. The Save action is expected only for
                    // positions that hold a calibration.
                    dialog.FileName = (calibrationList1.GetCalibrations())[position].Value.FileName;
                    // Replace swaps every occurrence of the extension text in the name, not only
                    // the trailing one. DefaultExt drops the leading '.', so the result has one dot
                    // before the extension.
                    dialog.FileName = dialog.FileName.Replace(Path.GetExtension(dialog.FileName), "." + dialog.DefaultExt);
                }
                else
                {
                    // Other users save .hcf. For example, "tune.efu" is offered as "tune.hcf".
                    dialog.DefaultExt = ".hcf";
                    dialog.Filter = "Calibration Files (*.hcf)|*.hcf|All Files|*.*";
                    dialog.FileName = (calibrationList1.GetCalibrations())[position].Value.FileName;
                    dialog.FileName = dialog.FileName.Replace(Path.GetExtension(dialog.FileName), "." + dialog.DefaultExt);
                }
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    // The path is stored before the serial suffix is added, so the written name
                    // can differ from the one the user confirmed.
                    receiveFileName = dialog.FileName;
                    if (!UserRegistration.Current.Options.Engineer)
                    {
                        // For non-engineer users, the chip serial and the 1-based position are
                        // appended before the extension. For example, "tune.hcf" from position 3
                        // becomes "tune_<serial>_3.hcf".
                        receiveFileName = receiveFileName.Replace(Path.GetExtension(receiveFileName), "_" + globals.ChipSerial + "_" + (position + 1).ToString() + Path.GetExtension(receiveFileName));
                    }
                    // Nothing here runs if the save dialog is cancelled.
                    SetStatusText("Receiving calibration...");

                    StatusDialog.Show(this);
                    StatusDialog.SetTitle("Receiving Calibration...");
                    StatusDialog.SetWarning("Warning! Do not disconnect the Hydra Chip or interrupt the reading operation.");

                    // Prevent the user from trying to do anything else while the process is active.
                    this.IndicateBusy();

                    ReadWorker worker = new ReadWorker();
                    worker.ProgressChanged += new ProgressChangedEventHandler(this.readWorker_ProgressChanged);
                    worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.readWorker_RunWorkerCompleted);
                    // The worker receives the zero-based position, while the file-name suffix
                    // above uses the one-based number.
                    worker.RunWorkerAsync(position);
                }
            }
        }


        /// <summary>
        /// Turns a string into key bytes. The input is padded to even length with a leading "0" and
        /// passed to Cryptography.ASCIIToHEX, and one byte is kept for each character of that
        /// result. For example, an input of length 5 becomes length 6. If the result were "AB", its
        /// UTF-16 bytes 41 00 42 00 would give the key 41 42.
        /// </summary>
        private static byte[] GetKeyByUserID(string id)
        {
            // UTF-16 little-endian is used, which is why the loop below takes every second byte.
            Encoding code = Encoding.Unicode;
            byte[] encodedBytes;
            int bytesCount;
            // Starts null. Array.Resize on a null reference allocates a new array of the requested
            // length.
            byte[] bKey = null;
            string ascii;

            // Initialize the key
            // If hex string has an odd number of characters, add a leading "0" so that the length is even
            if (id.Length % 2 != 0)
            {
                // Only the local copy changes; the caller's string is not modified.
                id = "0" + id;
            }

            // Get an ASCII string, which represent the hex
            // string, from the unicode string of hex string.
            ascii = Cryptography.ASCIIToHEX(id);

            // Convert ASCII string to byte stream
            encodedBytes = code.GetBytes(ascii);
            // Get the byte count
            bytesCount = code.GetCharCount(encodedBytes);
            // Allocate real byte array of the exact byte count
            Array.Resize(ref bKey, bytesCount);

            // Extract the real hex value from the ASCII string
            for (int i = 0; i < bytesCount; ++i)
            {
                // Encoding.Unicode stores each char as two little-endian bytes. The even index
                // holds the low byte, which is the whole value for ASCII characters.
                bKey[i] = encodedBytes[i * 2];
            }

            // The length equals the number of characters in the ASCIIToHEX result.
            return bKey;
        }

        /// <summary>
        /// Writes the bytes from a position read to the path chosen in ReadPosition. Non-engineer
        /// users get them encrypted first. Errors are shown, and no file is written.
        /// </summary>
        private void readWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            StatusDialog.Hide();
            if (e.Error == null)
            {
                // Engineer users get the raw bytes. Everyone else gets data encrypted with a key
                // derived from the chip serial.
                byte[] data = e.Result as byte[];
                // Engineer is read again at completion, so a licence refresh during the read would
                // change the saved format.
                if (!UserRegistration.Current.Options.Engineer)
                {
                    // The key is built from the chip serial, so a file saved by a non-engineer
                    // user is tied to the chip it was read from.
                    byte[] key = GetKeyByUserID("KEY_PREFIX_HEX" + globals.ChipSerial + "KEY_SUFFIX_HEX");
                    // Only the encrypted bytes are written; the raw data is not kept.
                    data = Cryptography.Encrypt(key, data);
                }
                // receiveFileName was set by ReadPosition before the worker started. Only one read
                // may run at a time, or a second read would overwrite the target path.
                File.WriteAllBytes(this.receiveFileName, data);
            }
            else
            {
                // No file is written on error, and the status line reports the failure.
                this.SetStatusText("Reading calibration error");
                MessageBox.Show("An error occurred while reading the calibration\r\n\r\nDetails:\r\n" + e.Error.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            (sender as BackgroundWorker).Dispose();

            // Runs after success and after failure, so the toolbar and menu items leave the busy
            // state in both cases.
            this.RefreshEnables();
        }

        private void readWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            StatusDialog.SetPercentProgress(e.ProgressPercentage);
            // The percentage is formatted with no decimals; for example, 37.6 would show as 38.
            StatusDialog.SetMessage(string.Format("Receiving calibration...   ({0:0}% Complete)", e.ProgressPercentage));
        }

        /// <summary>
        /// Reads the full ECU image through a worker after the user picks a target, defaulting to
        /// pcm_read.bin. Unlike ReadPosition, it never encrypts and never changes the chosen name.
        /// </summary>
        private void ReadECU()
        {
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Title = "Save Calibration File As...";
                dialog.DefaultExt = ".bin";
                dialog.Filter = "Calibration Files (*.bin)|*.bin|All Files|*.*";
                dialog.FileName = "pcm_read.bin";
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    // Shares the field with ReadPosition, so only one read should be in progress
                    // at a time.
                    receiveFileName = dialog.FileName;

                    SetStatusText("Receiving ECU calibration...");

                    StatusDialog.Show(this);
                    StatusDialog.SetTitle("Receiving ECU Calibration...");
                    StatusDialog.SetWarning("Warning! Do not disconnect the Hydra Chip or interrupt the reading operation.");

                    // Prevent the user from trying to do anything else while the process is active.
                    this.IndicateBusy();

                    ReadECUWorker worker = new ReadECUWorker();
                    worker.ProgressChanged += new ProgressChangedEventHandler(this.readECUWorker_ProgressChanged);
                    worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.readECUWorker_RunWorkerCompleted);
                    // Takes no argument; the worker reads the whole ECU image rather than a
                    // position.
                    worker.RunWorkerAsync();
                }
            }
        }

        /// <summary>
        /// Saves the ECU image and reports an eight-character ID found in it. The ID is located by
        /// fixed-offset probes, then by a scan.
        /// </summary>
        private void readECUWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            StatusDialog.Hide();
            if (e.Error == null)
            {
                byte[] data = e.Result as byte[];
                string msg = "";
                // Stays 0 when no probe or scan matches, so the ID is then taken from bytes 0 to
                // 7.
                int startByte = 0;
                // Three fixed offsets are probed in this order, and the first whose three marker
                // bytes match sets startByte. The data must be long enough for each index probed;
                // a shorter buffer throws here, inside the completion handler.
                if (data[0x19F62] == 0xff && data[0x19F63] == 0x43 && data[0x19F6D] == 0x46)
                {
                    // Each probe compares three bytes at fixed offsets. The first matching probe
                    // sets startByte to its own fixed offset.
                    startByte = 0x19F06;
                }
                else if (data[0x1FF62] == 0xff && data[0x1FF63] == 0x43 && data[0x1FF6D] == 0x46)
                {
                    startByte = 0x1FF06;
                }
                else if (data[0x3FF62] == 0xff && data[0x3FF63] == 0x43 && data[0x3FF6D] == 0x46)
                {
                    startByte = 0x3FF06;
                }
                else
                {
                    // Otherwise the ID follows the bytes 0 to 7 after one byte.
                    for (int i = 0; i < 57344; i++ )
                    {
                        // Counts how many bytes from i equal 0, 1, 2 and so on in order. It
                        // reaches 8 only for the full run.
                        int checkVal = 0;
                        for (; checkVal < 8; checkVal++) {
                            // Breaks at the first mismatch. For example, 00 01 05 stops with
                            // checkVal 2.
                            if (data[i + checkVal] != checkVal) break;
                        }
                        // For example, bytes 00 to 07 at offsets 100 to 107 give startByte 109,
                        // skipping offset 108.
                        if (checkVal == 8) startByte = i+9;
                        // Stops at the first full run. A run at i = 0 gives startByte 9, which is
                        // non-zero, so the scan still stops there.
                        if (startByte != 0) break;                        
                    }
                }
                // Eight bytes from startByte form the displayed calibration ID. Spaces, '*' and
                // '.' are dropped, so an ID padded as "AB12 .*" shows as "AB12".
                for (int i = startByte; i < startByte + 8; i++)
                {
                    // Each kept byte becomes the char with the same code. Bytes above 0x7F map to
                    // characters in U+0080 to U+00FF.
                    if (data[i] != '\x20' && data[i] != '*' && data[i] != '.') msg += Convert.ToChar(data[i]);
                }

                // The whole buffer is written unchanged, whatever ID was found. Only the message
                // box depends on startByte.
                File.WriteAllBytes(this.receiveFileName, data);
                // Only the file name, not the folder, is shown in the status line.
                this.SetStatusText(string.Format("Saved ECU calibration file '{0}'", Path.GetFileName(this.receiveFileName)));
                // ".HEX" is appended to the ID; an empty ID shows as ".HEX".
                MessageBox.Show(string.Format("The calibration in the ECU was identified as {0}.HEX", msg), "ECU Calibration ID", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                this.SetStatusText("Reading ECU error");
                // No file is written on error.
                MessageBox.Show("An error occurred while reading the ECU\r\n\r\nDetails:\r\n" + e.Error.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            (sender as BackgroundWorker).Dispose();

            // Runs after success and after failure, so the toolbar leaves the busy state in both
            // cases.
            this.RefreshEnables();
        }

        private void readECUWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            StatusDialog.SetPercentProgress(e.ProgressPercentage);
            // Same format as the position read, with a different label.
            StatusDialog.SetMessage(string.Format("Receiving ECU calibration...   ({0:0}% Complete)", e.ProgressPercentage));
        }


        #endregion
    }
}
