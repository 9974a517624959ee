/*
 * Drives the main window's server-backed jobs against a VendorServer folder that each test fills
 * with Put: licence refresh, activation, registration upload, activation reset, library download
 * and programming, box and hex lookup, and the connect-time ban and expanded-library checks. Most
 * tests sit inside KeptRegistration because the saved registration is shared by the whole run.
 * Modals.Answer callbacks decide every dialog, and MainWindow.Pump keeps the window working until
 * a condition holds, which is how the tests wait on asynchronous jobs. Refresh, Saved and Network
 * are helpers: Refresh presses a handler and returns the next dialog, Saved reads the stored
 * registration, and Network adds or removes a veth link.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using HydraFlash.Forms;
using HydraFlash.Security;
using HydraFlash.Tests.App;
using Microsoft.Win32;
using Xunit;

namespace HydraFlash.Tests.Online
{
    using Hardware = global::HydraFlash.Hardware;

    /// <summary>
    /// The jobs that use the vendor server, from the main window against the stand-in server,
    /// which refuses every licence request; the library jobs behind a licence the test hands over.
    /// </summary>
    public sealed class OnlineJobTests
    {
        [Fact]
        public void TheRefusedLicenceLeavesTheProgramOfflineUnderTheOfflineRules()
        {
            using (new KeptRegistration())
            using (VendorServer server = new VendorServer())
            {
                // Refused whatever the folder holds.
                server.Put("license.draverix", "0:x:Shop\r\n1:shop\r\n2:SHOPTUNE\r\n3:SHOPTUNE_190R.efu\r\n8:S:1\r\n");
                // Starting against a server that refuses the licence ends at the same offline
                // notice as having no server at all.
                using (MainWindow window = new MainWindow(server, null, "unplugged"))
                {
                    Assert.True(window.Modals.Saw("Server Connection Unavailable: You are working in Offline mode."));
                    Assert.Equal("Offline", window.Get<ToolStripStatusLabel>("toolStripStatusLabelOnline").Text);
                    Assert.False(globals.Online);

                    // F5 with offline starts left uses one up, and saves it.
                    UserRegistration.Current.Options.LocalCount = 2;
                    // The menu refresh counts one offline start down, from 2 to 1, and the count
                    // is saved as well as held in memory.
                    Assert.StartsWith("Server Connection Unavailable: You are working in Offline mode.", Refresh(window, "toolStripMenuItemRefreshCals_Click"));
                    Assert.Equal(1, UserRegistration.Current.Options.LocalCount);
                    // Saved reads a fresh copy from storage, which proves the decrement was
                    // persisted.
                    Assert.Equal(1, Saved().Options.LocalCount);

                    // A user other than the default one loses local files.
                    UserRegistration.Current.ID = 5;
                    UserRegistration.Current.Options = new UserRegistrationOptions() { IncludeLocal = true, AllowRead = true };
                    // Refreshing offline as user 5 gives a different message and locks local
                    // files, which clears browsing, reading and IncludeLocal together.
                    Assert.StartsWith("Server Connection Unavailable: We are unable to validate", Refresh(window, "toolStripButtonRefresh_Click"));
                    Assert.True(globals.LocalFilesLocked);
                    Assert.False(window.List.AllowBrowse || window.List.AllowRead || UserRegistration.Current.Options.IncludeLocal);

                    // The default user keeps them.
                    UserRegistration.Current.ID = 1;
                    // Setting the ID back to 1 and refreshing again unlocks local files, so the
                    // lock depends only on the user ID at refresh time.
                    Assert.StartsWith("Server Connection Unavailable: You are working in Offline mode.", Refresh(window, "toolStripButtonRefresh_Click"));
                    Assert.False(globals.LocalFilesLocked);
                    Assert.True(window.List.AllowBrowse && UserRegistration.Current.Options.IncludeLocal);
                    Assert.Equal("Working Offline", window.Get<ToolStripStatusLabel>("toolStripStatusLabelMsg").Text);
                }
            }
        }

        [Fact]
        public void ActivationWaitsForANetworkAndTheRefusedCodeLeavesTheRegistration()
        {
            using (new KeptRegistration())
            using (VendorServer server = new VendorServer())
            using (MainWindow window = new MainWindow(server, null, "unplugged"))
            {
                // The activation file exists on the server, yet activation still fails with the
                // server's 403 refusal.
                server.Put("_activation/ABC123.txt", "0:x\r\n8:S:42\r\n8:N:Shop\r\n");
                // The test starts with no network, so activation first loops on the "No Network"
                // prompt until a retry finds one.
                Assert.False(WebServer.IsNetworkAvailable);
                // Snapshot of the in-memory registration, compared after the refused activation to
                // show nothing was changed.
                var registration = (UserRegistration.Current.ID, UserRegistration.Current.Name, UserRegistration.Current.Options);
                int retries = 0;
                // The callback enters a space-padded code in the activation form, answers every
                // other dialog with Retry, and plugs the network in on the second "No Network"
                // prompt so that the next retry gets through.
                window.Modals.Answer = form =>
                {
                    if (form is FormActivate)
                    {
                        MainWindow.Get<TextBox>(form, "textBoxCode").Text = " ABC123 ";
                        return DialogResult.OK;
                    }
                    if (form.Text == "No Network" && ++retries == 2)
                    {
                        Network(true);
                    }
                    return DialogResult.Retry;
                };
                // The finally block removes the link even when the job throws, so later tests
                // start without a network.
                try
                {
                    window.Call("toolStripMenuItemActivation_Click", null, EventArgs.Empty);
                    // Activation runs asynchronously; Pump keeps the window working until the
                    // error dialog has been recorded.
                    MainWindow.Pump(() => window.Modals.Saw("Activation Error"));
                }
                finally
                {
                    Network(false);
                }
                // Two or more prompts prove the window kept retrying until the network came up.
                Assert.True(retries >= 2);
                Assert.Contains("Activation Error: An error occured while activating the software\r\n\r\nDetails: The remote server returned an error: (403) Licence refused.", window.Modals.Seen);
                Assert.Equal("Activation Error", window.Get<ToolStripStatusLabel>("toolStripStatusLabelMsg").Text);
                Assert.Equal(registration, (UserRegistration.Current.ID, UserRegistration.Current.Name, UserRegistration.Current.Options));
                // The saved registration still has the default ID 1.
                Assert.Equal(1, Saved().ID);
            }
        }

        [Fact]
        public void RegistrationDetailsReachTheServerEncryptedAndTheSubmittedFlagIsSaved()
        {
            using (new KeptRegistration())
            using (VendorServer server = new VendorServer())
            using (MainWindow window = new MainWindow(server, null, "unplugged"))
            {
                // The details go into the form in this order, and the upload must hold them in the
                // same order.
                string[] details = { "Jo Tuner", "1 Main St", "Springfield", "OR", "97477", "555-0100", "555-0101", "jo@example.com" };
                window.Modals.Answer = form =>
                {
                    if (form is FormRegistration)
                    {
                        // Box names pair with details by index, so textBox + "Name" receives
                        // details[0], and so on.
                        string[] boxes = { "Name", "Address", "City", "State", "ZipCode", "Phone1", "Phone2", "Email" };
                        for (int i = 0; i < boxes.Length; i++)
                        {
                            MainWindow.Get<TextBox>(form, "textBox" + boxes[i]).Text = details[i];
                        }
                        MainWindow.Get<Button>(form, "buttonOK").PerformClick();
                        return DialogResult.None;
                    }
                    // The success message and any other dialog are answered with OK.
                    return DialogResult.OK;
                };
                window.Call("toolStripMenuItemRegistration_Click", null, EventArgs.Empty);
                // The upload is asynchronous; Pump waits for the status bar to report success.
                MainWindow.Pump(() => window.Get<ToolStripStatusLabel>("toolStripStatusLabelMsg").Text == "Sent registration information successfully");
                Assert.True(window.Modals.Saw("Registration Success: Your registration information was successfully sent"));

                // Single requires exactly one upload in the registrations folder.
                string upload = Directory.GetFiles(Path.Combine(server.Folder, "hydra/uploads/registrations")).Single();
                // The upload's file name starts with the sending user's ID, 1 for the default
                // registration.
                Assert.StartsWith("1 - ", Path.GetFileName(upload));
                Assert.EndsWith(".erf", upload);
                byte[] data = File.ReadAllBytes(upload);
                // Decrypt works in place on the array, which is why data is read again afterwards.
                Cryptography.Decrypt(Key.EFR, data);
                // The plaintext is the eight details joined with commas, followed by ",SN: 1,0",
                // once the padding is removed.
                Assert.Equal(string.Join(",", details) + ",SN: 1,0", Encoding.ASCII.GetString(Cryptography.RemovePadding(data)));
                UserRegistration saved = Saved();
                // After sending, the registration is saved as submitted, with ReminderCount -1 and
                // the entered name and email.
                Assert.Equal((true, -1, "Jo Tuner", "jo@example.com"), (saved.Submitted, saved.ReminderCount, saved.Name, saved.Email));
            }
        }

        [Fact]
        public void ResetActivationSavesTheDefaultUserAndFetchesTheLicenceAgain()
        {
            using (new KeptRegistration())
            using (VendorServer server = new VendorServer())
            {
                // Saving ID 7 before the window starts shows that start loads the stored
                // registration.
                UserRegistration.Current.ID = 7;
                UserRegistration.Current.Save();
                using (MainWindow window = new MainWindow(server, null, "unplugged"))
                {
                    Assert.Equal(7, UserRegistration.Current.ID);
                    // Counting from here lets the test pick out the dialogs that the reset raises.
                    int seen = window.Modals.Seen.Count;
                    // Only the reset confirmation is answered Yes; the completion and offline
                    // notices are answered OK.
                    window.Modals.Answer = form => form.Text == "Reset Activation" ? DialogResult.Yes : DialogResult.OK;
                    window.Call("toolStripMenuItemResetSoftwareActivation_Click", null, EventArgs.Empty);
                    // The reset raises three dialogs: the confirmation at seen, the completion
                    // notice at seen + 1, and the offline notice from fetching the licence again
                    // at seen + 2.
                    MainWindow.Pump(() => window.Modals.Seen.Count == seen + 3);
                    Assert.StartsWith("Reset Activation Complete", window.Modals.Seen[seen + 1]);
                    Assert.StartsWith("Server Connection Unavailable: You are working in Offline mode.", window.Modals.Seen[seen + 2]);
                    Assert.Equal(1, UserRegistration.Current.ID);
                    // Both the in-memory and the saved registration fall back to the default ID 1.
                    Assert.Equal(1, Saved().ID);
                }
            }
        }

        [Fact]
        public void ALibraryCalibrationChosenBehindTheLicenceIsDownloadedAndProgrammed()
        {
            // 57344 bytes of a repeating pattern, so a misplaced byte in the programmed image
            // shows up in the comparison.
            byte[] data = MainWindow.Pattern(57344, 8);
            using (new KeptRegistration())
            using (VendorServer server = new VendorServer())
            using (MainWindow window = new MainWindow(server, null))
            {
                server.Put("_cal256k/_all_files_v1.txt", LicenseRulesTests.StandardList);
                // The calibration is stored encrypted with Key.EFU, so the download must decrypt
                // it before programming.
                server.Put("_cal256k/AY428_KND_190P_18.efu", Cryptography.Encrypt(Key.EFU, data));
                server.Put("_injectorfiles/injectorfiles.txt", "INJ1\r\n");
                server.Put("_injectorfiles/INJ1.lst", "1:stage1\r\n2:INJ1:Big injectors\r\n3:INJECTOR_210T.efu\r\n");
                // Online, the program reports the chip's positions to these.
                server.Put("tunes_add.draverix", "");
                server.Put("tunes_update.draverix", "");
                // The licence is handed straight to the window, which puts it online with browsing
                // of local files turned off.
                window.Form.ProcessReceivedLicense(LicenseFile.FromString(
                    "0:x:Shop\r\n1:_cal256k\r\n2:AY428\r\n1:shop\r\n2:SHOPTUNE:Shop tunes\r\n3:SHOPTUNE_190R.efu\r\n8:S:1\r\n8:X:1\r\n8:L:0\r\n8:M:Welcome\r\n"));
                Assert.True(globals.Online && !window.List.AllowBrowse);
                Assert.Equal("Online", window.Get<ToolStripStatusLabel>("toolStripStatusLabelOnline").Text);
                // The licence's message is shown in a dialog, and Pump waits until it has been
                // recorded.
                MainWindow.Pump(() => window.Modals.Saw("HydraFlash Message: Welcome"));

                var shown = new List<string[]>();
                // Each time the library dialog opens, the callback records its top-level container
                // names and selects the first file of the first container; it confirms only when
                // ShowExpanded is set.
                window.Modals.Answer = form =>
                {
                    TreeView tree = MainWindow.Get<TreeView>(form, "treeViewCalibrations");
                    shown.Add(tree.Nodes.Cast<TreeNode>().Select(n => n.Text).ToArray());
                    tree.SelectedNode = tree.Nodes[0].Nodes[0];
                    return globals.ShowExpanded ? DialogResult.OK : DialogResult.Cancel;
                };
                try
                {
                    // The first edit is cancelled because ShowExpanded is false, so position 3
                    // stays empty.
                    window.Position("EditClicked", 3);
                    Assert.Null(window.List.GetCalibrations()[3]);
                    // With ShowExpanded set, the second edit lists the expanded-only injector
                    // container too and confirms the selection.
                    globals.ShowExpanded = true;
                    window.Position("EditClicked", 3);
                }
                finally
                {
                    globals.ShowExpanded = false;
                    window.Modals.Answer = form => DialogResult.Cancel;
                }
                Assert.Equal(new[] { "Standard Calibrations", "Custom Calibrations: Shop tunes" }, shown[0]);
                // The second listing equals the first plus the injector container, which shows
                // that ExpandedOnly containers depend on ShowExpanded.
                Assert.Equal(shown[0].Concat(new[] { "Injector Calibrations: Big injectors" }), shown[1]);
                Assert.Equal("AY428_KND_190P_18.efu", window.List.GetCalibrations()[3]?.FileName);

                window.Position("ProgramClicked", 3);
                // Programming is asynchronous; Pump waits until the list marks position 3 as
                // programmed.
                MainWindow.Pump(() => window.List.GetCalibrations()[3]?.Programmed == true);
                byte[] expected = MainWindow.Format(data, "AY428_KND_190P_18.efu");
                byte[] image = window.Read(3);
                CalibrationHeader header = Calibrations.GetHeader(image);
                // The header is checked field by field: it is recorded as a web download by user
                // 1, and its ECU type equals the first byte of the formatted image.
                Assert.Equal(("AY428_KND_190P_18.efu", CalibrationSource.Web, 1, expected[0]), (header.FileName, header.Source, header.UserID, header.ECUType));
                // Past CalibrationHeader.BinarySize the chip must match the formatted download
                // byte for byte.
                Assert.Equal(expected.Skip(CalibrationHeader.BinarySize), image.Skip(CalibrationHeader.BinarySize));
                CalibrationInfo info = Hardware.GetCalibrationInfo(3).Value;
                // The hardware reports the hex name that the file name parser gives for
                // AY428_KND_190P_18.efu.
                Assert.Equal((CalibrationSource.Web, "AY428_KND"), (info.Source, info.HexName));
                // globals.Online is static, so it is turned off here to keep later tests from
                // starting online.
                globals.Online = false;
            }
        }

        [Fact]
        public void BoxAndHexCodesArePairedFromTheServersStandardList()
        {
            using (VendorServer server = new VendorServer())
            using (FormConversions dialog = new FormConversions())
            {
                // The conversion dialog pairs codes by splitting the names in the standard list.
                server.Put("_cal256k/_all_files_v1.txt", LicenseRulesTests.StandardList);
                dialog.Show();
                TextBox code = MainWindow.Get<TextBox>(dialog, "textBoxCode");
                ListBox results = MainWindow.Get<ListBox>(dialog, "listBoxResults");
                code.Text = "AY428";
                // Box AY428 appears in AY428_KND_190P_18 and AY428_KNE_S, which gives hex codes
                // KND and KNE.
                Assert.Equal(new[] { "HEX: KND", "HEX: KNE" }, results.Items.Cast<string>());
                code.Text = "kne";
                // Lower-case "kne" still matches, and the boxes come in list order: BX111 first,
                // then AY428.
                Assert.Equal(new[] { "Box: BX111", "Box: AY428" }, results.Items.Cast<string>());
            }
        }

        [Fact]
        public void TheChipConnectsUnbannedAndWithoutTheExpandedLibraryTheServerRefuses()
        {
            // The flash image holds one calibration, two.efu, at position 2, so a successful
            // connect can be seen in the list.
            byte[] flash = MainWindow.Flash((2, MainWindow.Image(new CalibrationHeader() { FileName = "two.efu" }, 2)));
            using (new KeptRegistration())
            using (VendorServer server = new VendorServer())
            {
                // Refused whatever the folder holds.
                server.Put("banned.draverix", "1");
                server.Put("expanded.draverix", "1");
                // Saving ExpandedLibrary before start shows that the refused check leaves the
                // registration's flag alone.
                UserRegistration.Current.Options.ExpandedLibrary = true;
                UserRegistration.Current.Save();
                using (MainWindow window = new MainWindow(server, flash))
                {
                    Assert.True(Hardware.Connected && UserRegistration.Current.Options.ExpandedLibrary);
                    // The refused ban check does not ban the chip, and the refused expanded check
                    // keeps ShowExpanded off, even though the saved option is on.
                    Assert.False(globals.Banned || globals.ShowExpanded);
                    Assert.Equal(1, UserRegistration.Current.ID);
                    Assert.Equal("two.efu", window.List.GetCalibrations()[2]?.FileName);
                }
            }
        }

        /// <summary>Presses a refresh of the licence and returns the message it ends with.</summary>
        static string Refresh(MainWindow window, string handler)
        {
            // The count is taken before the handler runs, so the wait below ends on the first
            // dialog that this refresh raises.
            int seen = window.Modals.Seen.Count;
            window.Call(handler, null, EventArgs.Empty);
            MainWindow.Pump(() => window.Modals.Seen.Count > seen);
            return window.Modals.Seen.Last();
        }

        /// <summary>The registration as saved.</summary>
        static UserRegistration Saved()
        {
            // A new instance reads storage, whereas UserRegistration.Current may hold unsaved
            // changes.
            UserRegistration saved = new UserRegistration();
            saved.Load();
            return saved;
        }

        /// <summary>Plugs the network in (a veth pair up) or pulls it out.</summary>
        static void Network(bool plugged)
        {
            // Adding a veth pair and bringing both ends up gives the machine a network link;
            // deleting hydra0 removes its peer as well.
            string[] commands = plugged
                ? new[] { "link add hydra0 type veth peer name hydra1", "link set hydra0 up", "link set hydra1 up" }
                : new[] { "link del hydra0" };
            foreach (string command in commands)
            {
                using (Process ip = Process.Start(new ProcessStartInfo("ip", command) { UseShellExecute = false }))
                {
                    // Each command must finish before the next one, since a link has to exist
                    // before it can be brought up.
                    ip.WaitForExit();
                }
            }
        }

        /// <summary>Keeps the saved registration, which the run's tests share, and puts it back.</summary>
        internal sealed class KeptRegistration : IDisposable
        {
            /// <summary>
            /// The registry path under HKEY_CURRENT_USER where the registration is stored.
            /// </summary>
            const string Key = @"SOFTWARE\DRAVERIX\HydraFlash\Registration";
            readonly Dictionary<string, object> values = new Dictionary<string, object>();
            readonly bool existed;

            /// <summary>
            /// Only the key's own values are copied; existed records whether there was a key to put
            /// back at all.
            /// </summary>
            public KeptRegistration()
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Key))
                {
                    existed = key != null;
                    foreach (string name in key?.GetValueNames() ?? new string[0])
                    {
                        values[name] = key.GetValue(name);
                    }
                }
            }

            public void Dispose()
            {
                // The key is removed whatever a test wrote, then rebuilt only if it existed; when
                // it did not, values is empty, so the loop never uses the null key.
                Registry.CurrentUser.DeleteSubKeyTree(Key, false);
                using (RegistryKey key = existed ? Registry.CurrentUser.CreateSubKey(Key) : null)
                {
                    foreach (var value in values)
                    {
                        key.SetValue(value.Key, value.Value);
                    }
                }
                // Reloading Current keeps it in line with the restored storage for the next test.
                UserRegistration.Current.Load();
            }
        }
    }
}
