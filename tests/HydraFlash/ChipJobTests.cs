/*
 * Runs MainWindow's chip jobs end to end through a wrapper that builds the window over a chip in a
 * new folder. The wrapper answers modal dialogs through its Modals object and calls private
 * handlers by name. Flash and Image lay out the chip's memory from calibration headers and bytes
 * before the window connects. Pump waits, while the window keeps working, until a condition holds,
 * because connecting, programming and reading finish asynchronously. Results are checked through
 * the app's static Hardware class, the calibration list control and the chip's files.
 * UserRegistration.Current and globals are process-wide and keep whatever a test sets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using HydraFlash.Controls;
using HydraFlash.Forms;
using HydraFlash.Security;
using Xunit;

namespace HydraFlash.Tests.App
{
    using Hardware = global::HydraFlash.Hardware;

    /// <summary>
    /// The chip jobs of the main window, each on a stand-in chip of its own.
    /// </summary>
    public sealed class ChipJobTests
    {
        [Fact]
        public void ConnectingReadsThePositionHeadersAndUnpluggingIsShown()
        {
            DateTime date = new DateTime(2024, 5, 6, 7, 8, 9);
            byte[] broken = MainWindow.Image(new CalibrationHeader() { FileName = "broken.efu", Date = date }, 3);
            // One flipped bit in the header's last byte is enough to spoil that header.
            broken[CalibrationHeader.BinarySize - 1] ^= 1;
            // Each image is placed at its position's address, and positions not listed here stay
            // blank.
            byte[] flash = MainWindow.Flash(
                (0, MainWindow.Image(new CalibrationHeader() { ECUType = ECUTypes.E38, Source = CalibrationSource.File, FileName = "local.efu", UserID = 7, Date = date }, 1)),
                (5, MainWindow.Image(new CalibrationHeader() { ECUType = 3, Source = CalibrationSource.Web, FileName = "AY428_KND_SS_190_d_18.bin", Date = date }, 2)),
                (7, broken),
                (9, MainWindow.Image(new CalibrationHeader() { FileName = "", Date = date }, 4)));

            // The ignition is off: the key-position wait passes and the headers are read.
            using (MainWindow window = new MainWindow(flash))
            {
                CalibrationInfo local = Hardware.GetCalibrationInfo(0).Value;
                // A File header keeps its name, user ID and date. With ECUType E38 it reads as
                // PATS.
                Assert.Equal(("local.efu", CalibrationSource.File, 7, date, true, true), (local.FileName, local.Source, local.UserID, local.Date, local.PATS, local.Programmed));
                CalibrationInfo web = Hardware.GetCalibrationInfo(5).Value;
                // HexName is taken from the start of the web file name. ECUType 3 does not read as
                // PATS.
                Assert.Equal(("AY428_KND", CalibrationSource.Web, false), (web.HexName, web.Source, web.PATS));
                // A header with no file name is read as a calibration with an empty name.
                Assert.Equal("", Hardware.GetCalibrationInfo(9).Value.FileName);
                // Blank positions and the one whose header fails its CRC hold nothing.
                Assert.All(Enumerable.Range(0, 15).Except(new[] { 0, 5, 9 }), p => Assert.Null(Hardware.GetCalibrationInfo(p)));
                // The list control shows the same 15 positions, with null where a position holds
                // nothing.
                Assert.Equal(Enumerable.Range(0, 15).Select(p => Hardware.GetCalibrationInfo(p)?.FileName), window.List.GetCalibrations().Select(c => c?.FileName));
                Assert.Equal("Hydra S/N: " + MainWindow.Serial, window.Get<ToolStripStatusLabel>("toolStripStatusLabelChipSerial").Text);
                Assert.Equal("Standard Library Loaded Successfully", window.Get<ToolStripStatusLabel>("toolStripStatusLabelMsg").Text);

                window.Mark("unplugged", true);
                // The unplug is seen asynchronously, so Pump waits for it before the status label
                // and the NoHardware panel are checked.
                MainWindow.Pump(() => !Hardware.Connected);
                Assert.Equal("Hydra Disconnected", window.Get<ToolStripStatusLabel>("toolStripStatusLabelMsg").Text);
                Assert.True(window.Get<NoHardware>("noHardware1").Visible);
            }
        }

        [Fact]
        public void IgnitionOnIsRefusedAtConnectAndAtProgramUntilTheKeyIsOff()
        {
            // The chip starts with the ignition marker, so connecting runs straight into the
            // key-position warning.
            using (MainWindow window = new MainWindow(null, "ignition"))
            {
                // Cancel at the warning gives the chip up.
                MainWindow.Pump(() => window.Modals.Saw("Initialization Error"));
                Assert.True(window.Modals.Saw("Ignition [ON] Warning: The Hydra Chip cannot be accessed"));
                Assert.False(Hardware.Connected);

                // Plugged in again, Retry once the key is off connects it.
                int changes = 0;
                // The changes are counted so the unplug is seen before the answer is set and the
                // chip is plugged in again.
                Hardware.ConnectedChanged += (s, e) => changes++;
                window.Mark("unplugged", true);
                MainWindow.Pump(() => changes == 1);
                // The answer runs when the warning comes up: it turns the key off, and Retry makes
                // the window try again, which now passes.
                window.Modals.Answer = form =>
                {
                    window.Mark("ignition", false);
                    return DialogResult.Retry;
                };
                window.Mark("unplugged", false);
                MainWindow.Pump(() => Hardware.Connected);

                // Programming asks again, and Cancel leaves the position pending.
                window.Modals.Answer = form => DialogResult.Cancel;
                window.Mark("ignition", true);
                // Waits until the window sees the vehicle as on before programming is requested.
                MainWindow.Pump(() => Hardware.GetIsVehicleON());
                File.WriteAllBytes(window.State("new.bin"), new byte[32768]);
                // Dropping 32 KiB of zeros on position 0 makes it pending.
                window.Position("CalibrationDropped", 0, window.State("new.bin"));
                // Only the messages shown after this point are checked, and there must be exactly
                // one: the ignition warning. The position stays pending and the chip's header
                // stays blank.
                int seen = window.Modals.Seen.Count;
                window.Call("Program");
                Assert.StartsWith("Ignition [ON] Warning", window.Modals.Seen.Skip(seen).Single());
                Assert.True(Hardware.RequiresProgramming(0, window.List.GetCalibrations()[0]));
                Assert.True(Hardware.ReadCalibrationHeader(0).IsBlank);
            }
        }

        [Fact]
        public void LocalFilesOfEachKindAreProgrammedIntoPositionsAndReadBack()
        {
            // A 216K image (0xFE at 0x12001 of the position), a 56K one, and a 112K one ("Co".."Fo" at 0x1FF63).
            byte[] efu = MainWindow.Pattern(221184, 1);
            efu[1] = 0;
            // Set against the comment above, the efu image lands 0x4000 further into the position
            // (0x12001 − 0xE001) and the bin image 0x12000 further (0x1FF63 − 0xDF63).
            efu[0xE001] = 0xFE;
            byte[] hcf = MainWindow.Pattern(57344, 2);
            byte[] bin = MainWindow.Pattern(114688, 3);
            Encoding.ASCII.GetBytes("Co########Fo").CopyTo(bin, 0xDF63);
            // The hcf key comes from the non-public GetKeyByUserID through reflection. It is given
            // a string that holds the chip's serial between two fixed hex strings.
            byte[] key = (byte[])typeof(Calibrations).GetMethod("GetKeyByUserID", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)
                .Invoke(null, new object[] { "4675636B" + MainWindow.Serial + "44502D54" });

            using (MainWindow window = new MainWindow())
            {
                // Each kind in its own form: the efu encrypted with the EFU key, the hcf with the
                // serial-based key, and the bin in plain. d.txt holds valid bin data but its
                // extension is refused.
                File.WriteAllBytes(window.State("a.efu"), Cryptography.Encrypt(Key.EFU, efu));
                File.WriteAllBytes(window.State("b.hcf"), Cryptography.Encrypt(key, hcf));
                File.WriteAllBytes(window.State("c.bin"), bin);
                File.WriteAllBytes(window.State("d.txt"), bin);

                window.Position("CalibrationDropped", 0, window.State("a.efu"));
                // Browse opens a file dialog, which is answered with b.hcf.
                window.Modals.Answer = Modals.File(window.State("b.hcf"));
                window.Position("BrowseClicked", 1);
                window.Position("CalibrationDropped", 2, window.State("c.bin"));
                window.Position("CalibrationDropped", 3, window.State("d.txt"));
                Assert.True(window.Modals.Saw("Alert: Invalid file."));
                Assert.Equal(new[] { "a.efu", "b.hcf", "c.bin", null }, window.List.GetCalibrations().Take(4).Select(c => c?.FileName));

                // The status bar's PATS toggle makes the 216K image an E38 one.
                window.Call("toolStripStatusLabelPATS_Click", null, EventArgs.Empty);
                Assert.Equal("PATS Equipped (Click to change)", window.Get<ToolStripStatusLabel>("toolStripStatusLabelPATS").Text);
                var files = new[] { ("a.efu", efu), ("b.hcf", hcf), ("c.bin", bin) };
                for (int p = 0; p < files.Length; p++)
                {
                    window.Position("ProgramClicked", p);
                    // Programming finishes asynchronously. The lambda captures p, which works only
                    // because Pump returns before the loop moves p on.
                    MainWindow.Pump(() => window.List.GetCalibrations()[p].Value.Programmed);

                    // Format gives the bytes expected in the position for each file. Its first
                    // byte is the expected ECU type, and everything past the header must match the
                    // chip byte for byte.
                    byte[] expected = MainWindow.Format(files[p].Item2, files[p].Item1);
                    byte[] image = window.Read(p);
                    CalibrationHeader header = Calibrations.GetHeader(image);
                    Assert.Equal((files[p].Item1, CalibrationSource.File, 1, expected[0]), (header.FileName, header.Source, header.UserID, header.ECUType));
                    Assert.Equal(expected.Skip(CalibrationHeader.BinarySize), image.Skip(CalibrationHeader.BinarySize));
                    // Only position 0, the image toggled to E38, reads as PATS.
                    Assert.Equal(p == 0, Hardware.GetCalibrationInfo(p).Value.PATS);
                }
                Assert.Equal(ECUTypes.E38, Hardware.ReadCalibrationHeader(0).ECUType);
            }
        }

        [Fact]
        public void ClearedAndNewPositionsAreProgrammedTogetherAndUndoRestoresAPosition()
        {
            byte[] flash = MainWindow.Flash(
                (0, MainWindow.Image(new CalibrationHeader() { FileName = "zero.efu" }, 1)),
                (1, MainWindow.Image(new CalibrationHeader() { FileName = "one.efu" }, 2)));
            using (MainWindow window = new MainWindow(flash))
            {
                ToolStripButton program = window.Get<ToolStripButton>("toolStripButtonProgram");
                // Clearing empties the row at once and marks the chip's position for erasing,
                // which enables Program.
                window.Position("ClearClicked", 0);
                Assert.Null(window.List.GetCalibrations()[0]);
                Assert.True(Hardware.RequiresErasing(0, null));
                Assert.True(program.Enabled);
                // The calibration list is not printed while positions are pending.
                window.Call("printCalList", null, EventArgs.Empty);
                Assert.True(window.Modals.Saw("Print Aborted"));

                // Undo brings the chip's calibration back. With nothing pending, Program is
                // disabled again.
                window.Position("UndoClicked", 0);
                Assert.Equal("zero.efu", window.List.GetCalibrations()[0]?.FileName);
                Assert.False(program.Enabled);

                window.Position("ClearClicked", 0);
                File.WriteAllBytes(window.State("new.bin"), MainWindow.Pattern(32768, 4));
                window.Position("CalibrationDropped", 2, window.State("new.bin"));
                // One Program click both erases position 0 and writes position 2.
                window.Call("toolStripButtonProgram_Click", null, EventArgs.Empty);
                // The window takes no input while the chip is programmed.
                Assert.False(window.Form.Enabled);
                MainWindow.Pump(() => window.List.GetCalibrations()[2]?.Programmed == true);
                Assert.True(window.Form.Enabled);
                // Position 0 is now blank, position 2 holds the dropped file, and position 1 was
                // left as it was.
                Assert.Equal(new[] { null, "one.efu", "new.bin" }, Enumerable.Range(0, 3).Select(p => Hardware.GetCalibrationInfo(p)?.FileName));
                Assert.Equal(new[] { true, false, false }, Hardware.ReadCalibrationHeaders().Take(3).Select(h => h.IsBlank));
                Assert.False(program.Enabled);

                // With nothing pending, Program only shows a notice.
                window.Call("Program");
                Assert.True(window.Modals.Saw("Notice: There are no positions that require programming"));

                // With nothing pending the list is printed, here to a file through the print dialog.
                string printed = window.State("list.ps");
                // The print dialog, held in the dialog form's owner field, is answered by printing
                // to the file list.ps.
                window.Modals.Answer = form =>
                {
                    PrintDialog dialog = MainWindow.Get<PrintDialog>(form, "owner");
                    dialog.PrinterSettings.PrintToFile = true;
                    dialog.PrinterSettings.PrintFileName = printed;
                    return DialogResult.OK;
                };
                window.Call("printCalList", null, EventArgs.Empty);
                // Collects the text inside parentheses, keeping backslash escapes, and joins the
                // pieces so the printed lines can be matched as one string.
                string text = string.Concat(Regex.Matches(File.ReadAllText(printed), @"\(((?:\\.|[^\\)])*)\)").Cast<Match>().Select(m => m.Groups[1].Value));
                // Positions are numbered from 01. The order checks that 02 and 03 show the local
                // files and that the list runs to 15.
                Assert.Contains("Hydra Serial Number: " + MainWindow.Serial + "Hydra Firmware Version: 1.0.0.0" +
                    "01 - **BLANK**02 - Local File : one.efu03 - Local File : new.bin04 - **BLANK**", text);
                Assert.Contains("15 - **BLANK**", text);
            }
        }

        [Fact]
        public void AnEngineerSavesAPositionAsItsRawImage()
        {
            byte[] image = MainWindow.Image(new CalibrationHeader() { FileName = "tune.efu" }, 1);
            using (MainWindow window = new MainWindow(MainWindow.Flash((4, image))))
            {
                // The Engineer option is process-wide and enables saving a position. It stays set
                // after this test.
                UserRegistration.Current.Options.Engineer = true;
                string saved = window.State("saved.bin");
                window.Modals.Answer = Modals.File(saved);
                window.Position("SaveClicked", 4);
                MainWindow.Pump(() => File.Exists(saved));
                // The saved file is the position's image exactly, header included.
                Assert.Equal(image, File.ReadAllBytes(saved));

                // A read that fails, here as the chip is pulled out, is reported and saves nothing.
                string failed = window.State("failed.bin");
                // The file dialog's answer pulls the chip out first, so the read that follows
                // fails.
                window.Modals.Answer = form => { window.Mark("unplugged", true); return Modals.File(failed)(form); };
                window.Position("SaveClicked", 4);
                MainWindow.Pump(() => window.Modals.Saw("Error: An error occurred while reading the calibration"));
                Assert.False(File.Exists(failed));
            }
        }

        [Fact]
        public void TheECUIsReadWithTheIgnitionOnAndItsCalibrationNamed()
        {
            using (MainWindow window = new MainWindow())
            {
                // The vehicle key indicator enables Read ECU while the ignition is on.
                ToolStripButton readECU = window.Get<ToolStripButton>("toolStripButtonReadECU");
                // Waits until the window has read the key as off before the button's state is
                // checked.
                MainWindow.Pump(() => window.Get<ToolStripStatusLabel>("toolStripStatusLabelVehicle").ToolTipText == "The target ECU is currently powered OFF");
                Assert.False(readECU.Enabled);
                window.Mark("ignition", true);
                MainWindow.Pump(() => readECU.Enabled);

                string saved = window.State("pcm_read.bin");
                window.Modals.Answer = Modals.File(saved);
                window.Call("toolStripButtonReadECU_Click", null, EventArgs.Empty);
                MainWindow.Pump(() => window.Modals.Saw("ECU Calibration ID"));
                Assert.True(window.Modals.Saw("ECU Calibration ID: The calibration in the ECU was identified as HCSIM001.HEX"));
                // The saved file equals the chip's ecu.bin byte for byte.
                Assert.Equal(File.ReadAllBytes(window.State("ecu.bin")), File.ReadAllBytes(saved));

                // An image with none of the three markers is searched for the bytes 0 to 7, and the
                // ID follows them after one byte.
                byte[] ecu = Enumerable.Repeat((byte)0xFF, 0x40000).ToArray();
                Enumerable.Range(0, 8).Select(b => (byte)b).ToArray().CopyTo(ecu, 0x1000);
                // The eight marker bytes sit at 0x1000, one byte is skipped, and the ID starts at
                // 0x1000 + 8 + 1 = 0x1009.
                Encoding.ASCII.GetBytes("HCSIM002").CopyTo(ecu, 0x1009);
                // Calls the worker's completion handler directly with the image as its result,
                // without reading the chip.
                window.Call("readECUWorker_RunWorkerCompleted", new System.ComponentModel.BackgroundWorker(), new System.ComponentModel.RunWorkerCompletedEventArgs(ecu, null, false));
                Assert.True(window.Modals.Saw("identified as HCSIM002.HEX"));

                window.Mark("ignition", false);
                MainWindow.Pump(() => !readECU.Enabled);
            }
        }

        [Fact]
        public void FirmwareIsUpdatedThroughBootModeAndTheChipComesBack()
        {
            byte[] firmware = MainWindow.Pattern(20000, 5);
            using (MainWindow window = new MainWindow())
            {
                var changes = new List<(bool, bool, bool)>();
                // Each change records the connection, the boot mode and the boot panel's
                // visibility at the moment the event is raised.
                Hardware.ConnectedChanged += (s, e) => changes.Add((Hardware.Connected, Hardware.BootMode, window.Get<ChipBootMode>("bootMode1").Visible));
                File.WriteAllBytes(window.State("update.bin"), firmware);
                window.Modals.Answer = Modals.File(window.State("update.bin"));
                using (FormUpdate dialog = new FormUpdate())
                {
                    dialog.Show(window.Form);
                    // Clicking Update asks for the file through the answered file dialog and
                    // starts the update.
                    MainWindow.Get<Button>(dialog, "buttonUpdate").PerformClick();
                    Label status = MainWindow.Get<Label>(dialog, "labelStatus");
                    MainWindow.Pump(() => status.Text == "The firmware was updated successfully.");
                    // The progress bar must have reached 100 by the time success is shown.
                    Assert.Equal(100, MainWindow.Get<ProgressBar>(dialog, "progressBar1").Value);
                }
                // The four changes arrive asynchronously, after the dialog has closed.
                MainWindow.Pump(() => changes.Count == 4);
                // Gone, back in boot mode with its panel, gone, back as before.
                Assert.Equal(new[] { (false, false, false), (true, true, true), (false, false, false), (true, false, false) }, changes);
                // The firmware is written from the application address 0x4000 of firmware.bin.
                Assert.Equal(firmware, File.ReadAllBytes(window.State("firmware.bin")).Skip(0x4000).Take(firmware.Length));
            }
        }

        [Fact]
        public void ProgrammingRetriesAfterAFailedReadBack()
        {
            // Position 3 holds zeros: a NOR write cannot set its bits, so the first read-back
            // fails, and the position is erased and written again.
            byte[] flash = MainWindow.Flash((3, new byte[Hardware.PositionSize]));
            using (MainWindow window = new MainWindow(flash))
            {
                byte[] image = MainWindow.Pattern(0x2000, 6);
                // Called directly on Hardware rather than through the window. OpFailed stays false
                // once the retried write reads back right, and no Program Error dialog appears.
                Hardware.ProgramPosition(3, image);
                Assert.False(globals.OpFailed);
                Assert.Equal(image, Hardware.Read(Hardware.GetInfo().GetPositionAddress(3), image.Length));
                Assert.False(window.Modals.Saw("Program Error"));
            }
        }
    }
}
