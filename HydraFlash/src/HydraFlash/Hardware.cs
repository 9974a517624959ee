/*
 * Tracks one connected device through the port object created in Init, validates it and caches
 * what each of its 15 positions holds. Connection events from the port drive InitializeDevice. It
 * waits out ignition power, reads the serial, checks the ban and expanded-library status with the
 * web server, reads every position header into the calibrations cache, then raises
 * ConnectedChanged. The caller compares that cache with requested layouts to decide what to erase
 * or program. ProgramPosition writes and verifies flash in chunks. Every change to a position is
 * reported to the server when online.
 */
using System;
using System.Linq;
using System.Threading;
using System.ComponentModel;
using System.Windows.Forms;

using DRAVERIX.Hardware;

using HydraFlash.Forms;

namespace HydraFlash
{
	/// <summary>
	/// Static wrapper around one device handle; events are raised with a null sender because there
	/// is no instance.
	/// </summary>
	static class Hardware
	{
		public const int PositionSize = 0x40000;
		/// <summary>
		/// Positions are indexed 0 to 14 here; the server and user messages number them from 1.
		/// </summary>
		public const int PositionCount = 15;

		/// <summary>
		/// Guards the calibrations cache and hardwareInfo; Monitor locks are reentrant, so locked
		/// methods may call GetCalibrationInfo without deadlocking.
		/// </summary>
		private static readonly Object syncRoot;

		/// <summary>
		/// Handle of the device most recently accepted in Normal or Boot mode; it is kept after a
		/// disconnect and is used to match later disconnect events.
		/// </summary>
		private static DeviceHandle handle;
		private static HardwareInfo hardwareInfo;
		/// <summary>
		/// One slot per position; null means the position header read as blank.
		/// </summary>
		private static CalibrationInfo?[] calibrations;

		private static DRAVERIXPort port;

		// Event handlers

		public static event EventHandler ConnectedChanged;
		/// <summary>
		/// Raised once per 4096-byte chunk during ProgramPosition, with percent done.
		/// </summary>
		public static event System.ComponentModel.ProgressChangedEventHandler ProgrammingProgress;

		/// <summary>
		/// UpdateProgress and UpdateCompleted only relay the port's firmware-update events from
		/// UpdateAsync.
		/// </summary>
		public static event DeviceUpdateProgressChangedEventHandler UpdateProgress;
		public static event DeviceOperationCompletedEventHandler UpdateCompleted;

		// Properties

		public static bool Connected { get; private set; }
		/// <summary>
		/// True only while the accepted device reported Boot mode; it is reset on every connection
		/// event, disconnects included.
		/// </summary>
		public static bool BootMode { get; private set; }

		// Constructor methods

		static Hardware()
		{
			syncRoot = new Object();

			// Every slot starts null, so before the first read all positions look blank.
			calibrations = new CalibrationInfo?[PositionCount];
		}

		// Public methods

		public static void Init(System.Windows.Forms.Form parent)
		{
			// Must run before any other member, since they all dereference port.
			port = new DRAVERIXPort();
			port.ContainerControl = parent;
			port.DeviceConnectionChanged += port_DeviceConnectionChanged;
			port.UpdateProgressChanged += port_UpdateProgressChanged;
			port.UpdateCompleted += port_UpdateCompleted;
		}

		/// <summary>
		/// Releases the port; later connection events are ignored because the handler checks port
		/// for null.
		/// </summary>
		public static void Close()
		{
			if (port != null)
			{
				port.Dispose();
				port = null;
			}
		}

		private static void OnConnectedChanged()
		{
			if (ConnectedChanged != null)
			{
				ConnectedChanged(null, EventArgs.Empty);
			}
		}

		/// <summary>
		/// Adopts a newly connected device only in Normal or Boot mode; any other mode is ignored.
		/// A disconnect matters only when it matches the stored handle.
		/// </summary>
		private static void port_DeviceConnectionChanged(Object sender, DeviceEventArgs e)
		{
			BootMode = false;

			if (port != null)
			{
				if (port.IsDeviceConnected(e.Handle))
				{
					if (port.GetDeviceMode(e.Handle) == DeviceMode.Normal || port.GetDeviceMode(e.Handle) == DeviceMode.Boot)
					{
						handle = e.Handle;

						if (port.GetDeviceMode(e.Handle) == DeviceMode.Boot)
						{
							BootMode = true;
						}

						InitializeDevice();
					}
				}
				else
				{
					if (handle != null && handle.Equals(e.Handle))
					{
						Connected = false;

						OnConnectedChanged();
					}
				}
			}
		}

		/// <summary>
		/// Every failure, including a thrown DeviceValidationException when the user cancels the
		/// ignition prompt, ends in the catch block. That block reports Connected false and shows
		/// one generic error. In Boot mode the device is reported connected without reading the
		/// serial or any positions.
		/// </summary>
		private static void InitializeDevice()
		{
			// Both flags are cleared first so a failed or banned device does not inherit the
			// previous device's rights.
			globals.ShowExpanded = false;

			globals.Banned = false;

			try
			{
				DeviceMode mode = port.GetDeviceMode(handle);

				// Pumps the UI message loop, since this runs on the UI thread during a connection
				// event.
				Application.DoEvents();

				switch (mode)
				{
				case DeviceMode.Normal:
				default:
					
					DeviceStatus status = port.GetDeviceStatus(handle);

					Application.DoEvents();

					WaitDialog.Show(WaitDialogID.Validation, "Identifying Key Position");

					// Polls up to 50 times at 40 ms, about 2 seconds, and stops early as soon as
					// ignition power is seen.
					for (int i = 0; i < 50; i++)
					{
						Application.DoEvents();

						Thread.Sleep(40);

						status = port.GetDeviceStatus(handle);

						if (status.ECUPower == true)
						{
							break;
						}
					}

					WaitDialog.Hide(WaitDialogID.Validation);

					// Repeats the prompt until a fresh status read shows power off; Cancel aborts
					// initialization through the catch block.
					while (status.ECUPower == true)
					{
						DialogResult result = System.Windows.Forms.MessageBox.Show("The Hydra Chip cannot be accessed while the Ignition Key is turned [ON].\r\n\r\nPlease turn the Ignition Key to the [OFF] position and retry.", "Ignition [ON] Warning", MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning);
					
						if (result == DialogResult.Cancel)
						{
							throw new DeviceValidationException();
						}

						status = port.GetDeviceStatus(handle);
					}

					hardwareInfo = port.GetHardwareInfo(handle);

					globals.ChipSerial = GetSerialNumber();
					// Keeps the first 8 characters; a shorter serial makes Substring throw and
					// ends in the initialization error.
					globals.ChipSerial = globals.ChipSerial.Substring(0, 8);

					// This is the final point of verification for a hydra - we reject if the ban status is true.

					if (WebServer.VerifyHydraBan() == true)
					{
						// This chip should be Banned by the web server. Set the flag and return.

						globals.Banned = true;
						Connected = false;
						OnConnectedChanged();

						MessageBox.Show("The connected Hydra Chip device has been locked out\r\nof accessing the HydraFlash software and library.\r\n\r\nThis status will be set if a Hydra Chip has been\r\nreported as stolen, if a vendor reports a situation\r\nwhere they suspect that the purchase was fraudulent,\r\nor there was a Credit Card chargeback on the order.\r\n\r\nIf you feel that the Hydra Chip status is in error,\r\nplease contact Brightridge Motorsport.", "Device Has Been Locked", MessageBoxButtons.OK, MessageBoxIcon.Stop);

						// Leaves without reading positions, so a banned device is never marked
						// connected.
						return;
					}

					// Not Banned - Check for Expanded Library

					if (UserRegistration.Current.Options.ExpandedLibrary == true)
					{
						// The expanded library needs both the registration option and a positive
						// server check.
						if (WebServer.VerifyHydra() == true)
						{
							globals.ShowExpanded = true;
						}
					}

					// Headers are read before Connected is raised, so listeners see a filled
					// cache.
					ReadCalibrationInfos();

					Connected = true;
					OnConnectedChanged();

					break;
				
				case DeviceMode.Boot:
					
					Connected = true;
					OnConnectedChanged();

					break;
				}
			}
			catch (Exception)
			{
				Connected = false;

				OnConnectedChanged();

				System.Windows.Forms.MessageBox.Show("Error initializing Hydra Chip communications.\r\n\r\nThe device may be in \"Boot Mode\" or the Igition Key\r\nmay be in the on position.\r\n\r\nPlease check all settings and retry.", "Initialization Error", MessageBoxButtons.OK, MessageBoxIcon.Stop);
			}
		}

		static void port_UpdateCompleted(object sender, DeviceOperationCompletedEventArgs e)
		{
			if (UpdateCompleted != null)
			{
				UpdateCompleted(null, e);
			}
		}

		static void port_UpdateProgressChanged(object sender, DeviceUpdateProgressChangedEventArgs e)
		{
			if (UpdateProgress != null)
			{
				UpdateProgress(null, e);
			}
		}

		public static HardwareInfo GetInfo()
		{
			lock (syncRoot)
			{
				return hardwareInfo;
			}
		}

		/// <summary>
		/// Erasing is needed only when the position holds data and the requested layout wants it
		/// empty (info null).
		/// </summary>
		public static bool RequiresErasing(Int32 position, CalibrationInfo? info)
		{
			return (calibrations[position] != null && info == null);
		}

		/// <summary>
		/// For example, stored null with a requested file needs programming; a stored file with a
		/// requested entry whose Programmed is true does not, nor does stored null with requested
		/// null.
		/// </summary>
		public static bool RequiresProgramming(Int32 position, CalibrationInfo? info)
		{
			// Pre-programmed position is blank or new file sent to clean position

			if ((calibrations[position] == null && info != null) || (calibrations[position] != null && info != null && info.Value.Programmed == false))
			{
				return true;
			}

			return false;
		}

		public static bool RequiresEdit(Int32 position, CalibrationInfo? info)
		{
			return (RequiresErasing(position, info) || RequiresProgramming(position, info));
		}

		/// <summary>
		/// Counts positions that need an erase or a write, stopping at whichever is shorter, the
		/// array or PositionCount.
		/// </summary>
		public static int GetRequiresEditCount(CalibrationInfo?[] infos)
		{
			int count = 0;

			// Bounding by both lengths lets a short array be passed without going out of range.
			for (int position = 0; position < infos.Length && position < PositionCount; position++)
			{
				if (RequiresEdit(position, infos[position]) == true)
				{
					count++;
				}
			}

			return count;
		}

		/// <summary>
		/// Rebuilds the whole cache from device headers under the lock, then reports each position
		/// to the server.
		/// </summary>
		static void ReadCalibrationInfos()
		{
			lock (syncRoot)
			{
				for (int position = 0; position < PositionCount; position++)
				{
					CalibrationHeader header = ReadCalibrationHeader(position);

					if (header.IsBlank == false)
					{		
						CalibrationInfo item = new CalibrationInfo();
		
						item.Source = header.Source;
						item.FileName = header.FileName;
						item.Date = header.Date;
						item.UserID = header.UserID;
						// PATS is set only for the E38 ECU type.
						item.PATS = header.ECUType == ECUTypes.E38;
						item.Programmed = true;
						
						// Only web-sourced file names are parsed for hex name, HP and description;
						// a parse failure is swallowed and leaves those fields at their defaults.
						if (header.Source == CalibrationSource.Web)
						{
							try
							{
								item.HexName = CalibrationFileNameParser.GetHexName(item.FileName);
								item.HP		 = CalibrationFileNameParser.GetHP(item.FileName) ?? 0;
								item.Description = CalibrationFileNameParser.GetDescription(item.FileName);
							}
							catch { }
						}
						
						calibrations[position] = item;
					}
					else
					{
						calibrations[position] = null;
					}

					// Called inside the lock; it reads the cache back through GetCalibrationInfo,
					// which re-enters the same lock.
					UpdatePositionOnServer(position);
				}
			}
		}

		public static CalibrationInfo? GetCalibrationInfo(Int32 position)
		{
			lock (syncRoot)
			{
				return calibrations[position];
			}
		}

		/// <summary>
		/// Updates only the cache and the server, not the device; pair it with ErasePosition or
		/// ProgramPosition.
		/// </summary>
		public static void SetCalibrationInfo(Int32 position, CalibrationInfo? info)
		{
			lock (syncRoot)
			{
				calibrations[position] = info;

				UpdatePositionOnServer(position);
			}
		}

		/// <summary>
		/// Reads the header bytes at the start of the position's address range straight from the
		/// device, without taking the lock.
		/// </summary>
		public static CalibrationHeader ReadCalibrationHeader(Int32 position)
		{
			Int32 address = hardwareInfo.GetPositionAddress(position);

			return CalibrationHeader.FromBinary(port.Read(handle, address, CalibrationHeader.BinarySize));
		}

		public static CalibrationHeader[] ReadCalibrationHeaders()
		{
			CalibrationHeader[] headers = new CalibrationHeader[PositionCount];

			for (int position = 0; position < PositionCount; position++)
			{
				headers[position] = ReadCalibrationHeader(position);
			}

			return headers;
		}

		/// <summary>
		/// Boot mode always reports false without querying status; every other mode returns the
		/// live ECU power flag.
		/// </summary>
		public static bool GetIsVehicleON()
		{
			DeviceMode mode = port.GetDeviceMode(handle);

			bool					ret;
			
			switch (mode)
			{
				case DeviceMode.Normal:
				default:
				
					DeviceStatus deviceStatus = port.GetDeviceStatus(handle);
					ret = deviceStatus.ECUPower;
					break;
			
				case DeviceMode.Boot:
				
					ret = false;
					break;
			}

			return ret;
		}

		/// <summary>
		/// Erases only the single block that holds the position's first address, unlike
		/// ErasePosition, which erases every block from GetBlocks.
		/// </summary>
		public static void ClearPosition(Int32 position)
		{
			Int32 address = hardwareInfo.GetPositionAddress(position);
			Int16 block = (Int16)hardwareInfo.GetBlockNumber(address);

			port.Erase(handle, new Int16[] { block });
		}

		/// <summary>
		/// Does nothing offline. Both requests send 1-based positions, and any exception is only
		/// written to the console, so server failures never reach the caller.
		/// </summary>
		public static void UpdatePositionOnServer(Int32 position)
		{
			if (globals.Online == true)
			{
				// Update the position on the web site, no UI.

				try
				{
					// A blank position sends an empty file name and date, which is how the server
					// sees a cleared slot.
					string filename = GetCalibrationInfo(position)?.FileName ?? "";
					// The date is sent as year-month-day, and the file name is URL-escaped.
					string date = (GetCalibrationInfo(position)?.Date)?.ToString("yyyy-MM-dd") ?? "";

					WebServer.DownloadString(WebServer.GetURL("http://vendor.example/hydra/downloads/tunes_add.draverix?sn=" + globals.ChipSerial));
					WebServer.DownloadString(WebServer.GetURL(string.Format("http://vendor.example/hydra/downloads/tunes_update.draverix?sn={0}&pos={1}&file={2}&date={3}", globals.ChipSerial, position + 1, Uri.EscapeDataString(filename), date)));
				}
				catch (Exception e)
				{
					Console.WriteLine(string.Format("Exception occurred updating info on server: {0}", e));
				}
			}
		}

		private static void OnProgrammingProgress(System.ComponentModel.ProgressChangedEventArgs e)
		{
			if (ProgrammingProgress != null)
			{
				ProgrammingProgress(null, e);
			}
		}

		public static void ErasePosition(Int32 position)
		{
			Int16[] blocks = hardwareInfo.GetBlocks(position);

			port.Erase(handle, blocks);
		}

		/// <summary>
		/// Makes up to three passes. Each pass writes Data in 4096-byte chunks from the position's
		/// start address and reads every written chunk back to compare it. A mismatch sets
		/// globals.OpFailed, ends the pass and erases the position before the next pass. OpFailed
		/// stays true after three failures so callers can check it.
		/// </summary>
		public static void ProgramPosition(Int32 position, Byte[] Data)
		{
			Int32 blockAddress = 0;
			Int32 bytesTransferred = 0;
			const Int32 chunk = 4096;

			Byte[] sendBuffer = new Byte[chunk];
			Byte[] recvBuffer = new Byte[chunk];

			int attempts = 0;
			// attempts ends at 3 only when all passes failed; success on the third pass breaks
			// with attempts at 2.
			for (; attempts < 3; attempts++)
			{
				blockAddress = hardwareInfo.GetPositionAddress(position);

				bytesTransferred = 0;

				// Cleared at the start of each pass, so a later success clears an earlier failure.
				globals.OpFailed = false;

				while (bytesTransferred < Data.Length)
				{
					Buffer.BlockCopy(Data, bytesTransferred, sendBuffer, 0, chunk);

					// Chunks made entirely of 0xFF bytes are neither written nor verified, but
					// they still count toward progress.
					if (sendBuffer.All(data => data == 0xFF) == false)
					{
						port.Write(handle, blockAddress + bytesTransferred, sendBuffer);

						recvBuffer = port.Read(handle, blockAddress + bytesTransferred, chunk);

						if (sendBuffer.SequenceEqual(recvBuffer) == false)
						{
							globals.OpFailed = true;

							break;
						}
					}

					bytesTransferred += chunk;

					// For example, a 262144-byte image gives 4096 * 100 / 262144 = 1.5625,
					// reported as 1 after the first chunk; a retry pass starts again from low
					// values.
					ProgressChangedEventArgs args = new ProgressChangedEventArgs((int)(bytesTransferred * 100.0f / Data.Length), null);

					OnProgrammingProgress(args);
				}

				if (globals.OpFailed == false)
				{
					break;
				}
				else
				{
					// The whole position is erased so the next pass starts from scratch.
					ErasePosition(position);
				}
			}

			if (attempts > 2)
			{
				System.Windows.Forms.MessageBox.Show(string.Format("Unable to program position {0}", position + 1), "Program Error", MessageBoxButtons.OK, MessageBoxIcon.Stop);
			}
		}

		public static Byte[] Read(Int32 address, Int32 len)
		{
			return port.Read(handle, address, len);
		}

		public static Byte[] ReadECU(Int32 address, Int32 len)
		{
			return port.ReadECU(handle, address, len);
		}

		/// <summary>
		/// Returns at once; progress and completion arrive through UpdateProgress and
		/// UpdateCompleted.
		/// </summary>
		public static void UpdateAsync(Byte[] data)
		{
			port.UpdateDeviceAsync(handle, data);
		}

		/// <summary>
		/// Asks the device each time; InitializeDevice keeps only the first 8 characters in
		/// globals.ChipSerial.
		/// </summary>
		public static string GetSerialNumber()
		{
			DeviceInfo info = port.GetDeviceInfo(handle);

			return info.SerialNumber;
		}
	}
}
