using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using HydraFlash.Controls;
using HydraFlash.Forms;
using Xunit;

namespace HydraFlash.Tests.App
{
    using Hardware = global::HydraFlash.Hardware;

    /// <summary>
    /// The program's main window as Program.Main opens it, on a stand-in chip of its own (a fresh
    /// HYDRA_CHIP_DIR) and with the vendor server at an address that refuses at once, so that the
    /// start ends offline. Made, used and disposed on the test's thread, which pumps its messages;
    /// Dispose puts the static Hardware and globals back as the program starts them.
    /// </summary>
    sealed class MainWindow : IDisposable
    {
        public const string Serial = "A1B2C3D4";
        public const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;

        private readonly SynchronizationContext context = SynchronizationContext.Current;

        public readonly string Chip = Path.Combine(Path.GetTempPath(), "hydra-app-" + Guid.NewGuid().ToString("N"));
        public readonly Modals Modals;
        public readonly FormMain Form;

        /// <summary>Opens the window on a chip with the flash image given (null: blank) and the marks given ("ignition", "unplugged").</summary>
        public MainWindow(byte[] flash = null, params string[] marks) : this(null, flash, marks)
        {
        }

        /// <summary>The same against the vendor server stand-in given (null: the address that refuses at once).</summary>
        public MainWindow(Online.VendorServer server, byte[] flash, params string[] marks)
        {
            Directory.CreateDirectory(Chip);
            Environment.SetEnvironmentVariable("HYDRA_CHIP_DIR", Chip);
            if (flash != null)
            {
                File.WriteAllBytes(State("flash.bin"), flash);
            }
            foreach (string mark in marks)
            {
                Mark(mark, true);
            }
            if (server == null)
            {
                Properties.Settings.Default.AlternateIP = "127.0.0.1:1";
            }
            else
            {
                // The settings upgrade at load would reload the server's unsaved address.
                Properties.Settings.Default.RequiresUpgrade = false;
            }
            // Worker completions come back to this thread, as to the program's UI thread.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            Modals = new Modals();
            Form = new FormMain();
            Form.Show();
            Pump(() => Modals.Saw("Server Connection Unavailable") && (marks.Length > 0 || Hardware.Connected));
        }

        public CalibrationList List
        {
            get { return Get<CalibrationList>(Form, "calibrationList1"); }
        }

        public string State(string name)
        {
            return Path.Combine(Chip, name);
        }

        public void Mark(string name, bool present)
        {
            if (present)
            {
                File.WriteAllText(State(name), "");
            }
            else
            {
                File.Delete(State(name));
            }
        }

        /// <summary>Runs a private method of the window.</summary>
        public object Call(string method, params object[] args)
        {
            MethodInfo info = typeof(FormMain).GetMethods(Private).Single(m => m.Name == method && m.GetParameters().Length == args.Length);
            try
            {
                return info.Invoke(Form, args);
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
        }

        /// <summary>Raises a position event of the calibration list, e.g. "ClearClicked" or "CalibrationDropped".</summary>
        public void Position(string name, int position, string data = null)
        {
            Call("calibrationList1_Position" + name, List, new CalibrationPositionEventArgs(position, data));
        }

        public T Get<T>(string field)
        {
            return Get<T>(Form, field);
        }

        public static T Get<T>(object owner, string field)
        {
            return (T)owner.GetType().GetField(field, Private).GetValue(owner);
        }

        /// <summary>Reads a position back from the chip as ReadWorker does for the window.</summary>
        public byte[] Read(int position)
        {
            byte[] result = null;
            using (ReadWorker worker = new ReadWorker())
            {
                worker.RunWorkerCompleted += (s, e) => result = (byte[])e.Result;
                worker.RunWorkerAsync(position);
                Pump(() => result != null);
            }
            return result;
        }

        public static void Pump(Func<bool> until, int timeout = 60000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(timeout);
            while (!until())
            {
                Assert.True(DateTime.Now < end, "Timed out waiting for the window");
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        public static byte[] Pattern(int length, int seed)
        {
            byte[] data = new byte[length];
            new Random(seed).NextBytes(data);
            return data;
        }

        public static int Address(int position)
        {
            return (position + 1) * Hardware.PositionSize;
        }

        /// <summary>The chip's flash: blank, with the position images given.</summary>
        public static byte[] Flash(params (int Position, byte[] Image)[] images)
        {
            byte[] flash = Enumerable.Repeat((byte)0xFF, 0x400000).ToArray();
            foreach (var image in images)
            {
                image.Image.CopyTo(flash, Address(image.Position));
            }
            return flash;
        }

        /// <summary>A programmed position: a calibration under its header, written as the program writes it.</summary>
        public static byte[] Image(CalibrationHeader header, int seed)
        {
            byte[] image = Pattern(Hardware.PositionSize, seed);
            header.ToBinary().CopyTo(image, 0);
            return image;
        }

        /// <summary>Calibrations.FormatCalibration: the position image of a calibration file's data.</summary>
        public static byte[] Format(byte[] data, string fileName)
        {
            MethodInfo format = typeof(Calibrations).GetMethod("FormatCalibration", BindingFlags.Static | BindingFlags.NonPublic);
            try
            {
                return (byte[])format.Invoke(null, new object[] { data, new CalibrationInfo() { Source = CalibrationSource.File, FileName = fileName } });
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
        }

        public void Dispose()
        {
            Hardware.Close();
            foreach (string name in new[] { "ConnectedChanged", "ProgrammingProgress", "UpdateProgress", "UpdateCompleted" })
            {
                typeof(Hardware).GetField(name, BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
            }
            typeof(Hardware).GetProperty("Connected").SetValue(null, false);
            typeof(Hardware).GetProperty("BootMode").SetValue(null, false);
            typeof(Hardware).GetField("calibrations", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, new CalibrationInfo?[Hardware.PositionCount]);
            globals.PATSStatus = false;
            Modals.Answer = form => DialogResult.Cancel;
            Form.Dispose();
            Modals.Dispose();
            SynchronizationContext.SetSynchronizationContext(context);
            Directory.Delete(Chip, true);
        }
    }
}
