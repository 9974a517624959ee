using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace DRAVERIX.Hardware
{
    /// <summary>
    /// Reads HID reports from a device.
    /// </summary>
    internal sealed class HidReader : IDisposable
    {
        /// <summary>
        /// Consider disposed state of object.
        /// </summary>
        private bool disposed;

        /// <summary>
        /// Buffer size. Used to compute reading progress.
        /// </summary>
        private const int BufferSize = 2;

        /// <summary>
        /// The non managed buffer.
        /// It's flatten so fields that need to acces the report can use the IntPtr.
        /// When reading from this buffer it's expected that we get non-trivial datatypes which will become huge.        
        /// </summary>
        private IntPtr nonManagedBuffer = IntPtr.Zero;

        /// <summary>
        /// The non managed overlapped structure.
        /// Reads from device use overlap structure with events instead of looped writes.
        /// </summary>
        private IntPtr nonManagedOverlapped = IntPtr.Zero;

        /// <summary>
        /// Holds event which will signal the thread it has to close.
        /// </summary>
        private IntPtr terminateThreadEventHandle;

        /// <summary>
        /// The real thread which will perform reading operations.
        /// </summary>
        private Thread readThread;

        /// <summary>
        /// Handle to file.
        /// Used when communication with device.
        /// </summary>
        private SafeFileHandle fileHandle;

        /// <summary>
        /// Overlap structure.
        /// </summary>
        private NativeOverlapped overlap;

        /// <summary>
        /// History of reports which have beees received throught this buffer.
        /// </summary>
        private List<HidReport> reportHistory;

        /// <summary>
        /// Event handler. Raised when reports have been received from the device.
        /// </summary>
        public event HidReportEventHandler ReportReceived;

        /// <summary>
        /// Initializes a new instance of the <see cref="HidReader"/> class.
        /// </summary>
        public HidReader(string path)
        {
            // Input report length comes from the device capabilities; every later buffer size and
            // copy stride is a multiple of it.
            var capabilities = Hid.ReadCapabilities(path);

            ReportSize = capabilities.InputReportByteLength;

            // The native buffer holds BufferSize reports back to back, so with a 65-byte report it
            // is 130 bytes and one ReadFile may return up to two reports.
            nonManagedBuffer = Marshal.AllocHGlobal(ReportSize * BufferSize);

            // The overlapped structure lives in unmanaged memory so its address stays fixed while
            // a read is pending.
            nonManagedOverlapped = Marshal.AllocHGlobal(Marshal.SizeOf(overlap));

            Path = path;
            reportHistory = new List<HidReport>();
        }

        /// <summary>
        /// Finalizes an instance of the <see cref="HidReader"/> class.
        /// Use C# destructor syntax for finalization code.
        /// This destructor will run only if the Dispose method does not get called.
        /// It gives your base class the opportunity to finalize.
        /// Do not provide destructors in types derived from this class.
        /// </summary>
        ~HidReader()
        {
            // Only the native buffers are freed here; the thread and file handle are left alone
            // because other managed objects may already be finalized.
            Dispose(false);
        }

        /// <summary>
        /// Gets size of report.
        /// </summary>
        public int ReportSize
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets path of device.
        /// For plug and play devices only.
        /// </summary>
        public string Path
        {
            get;
            private set;
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        /// <param name="disposing">true to release both managed and unmanaged resources; false to release only unmanaged resources.</param>
        private void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    // Free other state (managed objects).
                    Disconnect();
                }

                // Each pointer is zeroed after freeing so a second call cannot free it twice.
                if (nonManagedBuffer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(nonManagedBuffer);
                    nonManagedBuffer = IntPtr.Zero;
                }

                if (nonManagedOverlapped != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(nonManagedOverlapped);
                    nonManagedOverlapped = IntPtr.Zero;
                }
            }

            // Set even when already disposed, so repeated calls do nothing.
            disposed = true;
        }

        /// <summary>
        /// Releases all resources used by this <see cref="HidReader"/>.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Raises the ReportReceived event.
        /// </summary>
        private void OnReportReceived(HidReport[] reports)
        {
            // Copying the delegate first keeps a listener that unsubscribes on another thread from
            // leaving a null between the check and the call.
            HidReportEventHandler reportReceived = ReportReceived;
            if (reportReceived != null)
            {
                reportReceived(this, new HidReportEventArgs(reports));
            }
        }

        /// <summary>
        /// Connects input buffer to HID device.
        /// </summary>
        public void Connect()
        {
            // Connecting again first tears down any running thread and open handle, so at most one
            // read thread exists per reader.
            Disconnect();

            fileHandle = Win32.Kernel32.CreateFile(
                Path,
                Win32.Kernel32.GENERIC_READ,
                Win32.Kernel32.FILE_SHARE_READ | Win32.Kernel32.FILE_SHARE_WRITE,
                IntPtr.Zero,
                Win32.Kernel32.OPEN_EXISTING,
                Win32.Kernel32.FILE_FLAG_OVERLAPPED,
                0);

            // When the open fails no thread starts and the handle stays invalid; callers get no
            // exception here.
            if (!fileHandle.IsInvalid)
            {
                // Read and write events.
                terminateThreadEventHandle = Win32.Kernel32.CreateEvent(IntPtr.Zero, true, false, string.Empty);
                overlap = new NativeOverlapped();
                // Manual-reset event, so it stays signaled until the read loop resets it after
                // each completion.
                overlap.EventHandle = Win32.Kernel32.CreateEvent(IntPtr.Zero, true, false, string.Empty);
                overlap.OffsetHigh = 0;
                overlap.OffsetLow = 0;

                var inputBuffers = 0;
                Win32.Hid.HidD_GetNumInputBuffers(fileHandle, ref inputBuffers);

                // The driver's input ring is raised to at least 512 reports so bursts are queued
                // by the driver while this thread is busy raising events.
                if (inputBuffers < 512)
                {
                    Win32.Hid.HidD_SetNumInputBuffers(fileHandle, 512);
                }

                StartThread();
            }
        }

        /// <summary>
        /// Disconnects input buffer from HID device.
        /// </summary>
        public void Disconnect()
        {
            // First terminate thread, otherwise it's possible that we close the file while thread is reading from it.
            StopThread();

            // Terminate the thread before disposing the handle.
            if (fileHandle != null)
            {
                fileHandle.Dispose();
                fileHandle = null;
            }
        }

        /// <summary>
        /// Creates and starts the thread.
        /// </summary>
        private void StartThread()
        {
            // Create thread.
            readThread = new Thread(ReadThreadProc);
            readThread.Name = "Hid Read Thread";
            readThread.IsBackground = true;
            // Highest priority keeps the driver queue drained so single replies are not dropped.
            readThread.Priority = ThreadPriority.Highest; // We don't wanna miss some single responses from the device.
            readThread.Start();
        }

        /// <summary>
        /// Stops the thread.
        /// </summary>
        private void StopThread()
        {
            if (readThread != null)
            {
                // When we close a device and when read thread is waiting on ReadFile then we have to wait till timeout has elapsed.
                // This may cause an exception to be thrown later. ReadFile does't support cancelation any other way.
                Win32.Kernel32.SetEvent(terminateThreadEventHandle);

                // Hack: This is really ugly. But, it's the fastes and most usable hack I can think of for now.
                readThread.Abort();
                // Join waits for the thread to finish before the caller disposes the file handle
                // it reads from.
                readThread.Join();
                readThread = null;
            }
        }

        /// <summary>
        /// Workload for read thread. Populates the buffer with HID input reports.
        /// </summary>
        private void ReadThreadProc()
        {
            // The managed overlap, including its event handle, is copied to the native block once;
            // later field changes on the managed copy do not reach the native structure.
            Marshal.StructureToPtr(overlap, nonManagedOverlapped, false);

            // Index 0 is read completion, index 1 is termination; the WAIT_OBJECT_0 + n cases
            // below depend on this order.
            IntPtr[] waitHandles = new IntPtr[2];
            waitHandles[0] = overlap.EventHandle;
            waitHandles[1] = terminateThreadEventHandle;

            // Using overlapped we can issue read individually and than wait for a completion or termination using WaitForMultipleObjects.
            var terminateThread = false;
            while (!terminateThread)
            {
                // Issue reading from device.
                var numberOfBytesRead = 0;

                try
                {
                    var readOk = Win32.Kernel32.ReadFile(
                        fileHandle,
                        nonManagedBuffer,
                        ReportSize * BufferSize,
                        ref numberOfBytesRead,
                        nonManagedOverlapped);

                    // Wait for completion if operation went pending.
                    if (!readOk)
                    {
                        // It's necessary to reset hEvent.
                        overlap.InternalHigh = IntPtr.Zero;
                        overlap.InternalLow = IntPtr.Zero;
                        overlap.OffsetHigh = 0;
                        overlap.OffsetLow = 0;

                        var res = Win32.Kernel32.WaitForMultipleObjects(waitHandles.Length, waitHandles, false, Win32.Kernel32.INFINITE);
                        switch (res)
                        {
                            // Read completed: fetch the byte count, which decides how many reports
                            // are parsed below.
                            case Win32.Kernel32.WAIT_OBJECT_0 + 0:
                                readOk = Win32.Kernel32.GetOverlappedResult(fileHandle, nonManagedOverlapped, ref numberOfBytesRead, true);
                                break;
                            // Termination requested: the loop ends after this pass and readOk
                            // stays false, so nothing is parsed.
                            case Win32.Kernel32.WAIT_OBJECT_0 + 1:
                                terminateThread = true;
                                break;

                            case Win32.Kernel32.WAIT_TIMEOUT:
                            default:
                                // With INFINITE there is no timeout, so this branch covers failed
                                // waits; the pending read is cancelled and the loop reissues it.
                                Win32.Kernel32.CancelIo(fileHandle);
                                break;
                        }

                        // The event is manual-reset and must be cleared before the next read,
                        // otherwise the next wait returns at once.
                        Win32.Kernel32.ResetEvent(overlap.EventHandle);
                    }

                    // Process reports which must have arrived.
                    if (readOk)
                    {
                        var index = 0;
                        var reports = new List<HidReport>();
                        // Bytes are split into ReportSize slices; for example 130 bytes with a
                        // 65-byte report yield two reports, and zero bytes yield none.
                        while (index < numberOfBytesRead)
                        {
                            var report = new HidReport(ReportSize);

                            report.Timestamp = DateTime.Now;

                            // Compute address of active report.
                            var currentReport = IntPtr.Add(nonManagedBuffer, index);

                            // Copy buffer to array.
                            Marshal.Copy(currentReport, report.Data, 0, ReportSize);

                            // Add received report to collection.
                            reports.Add(report);
                            // History keeps the last 512 reports, as many as the driver's input ring.
                            reportHistory.Add(report);
                            if (reportHistory.Count > 512)
                            {
                                reportHistory.RemoveAt(0);
                            }
                            index += ReportSize;
                        }

                        // Listeners are not called for reads that returned no data.
                        if (reports.Count > 0)
                        {
                            OnReportReceived(reports.ToArray());
                        }
                    }
                }
                catch (Exception)
                {
                    // Errors are ignored; the next read is issued.
                }
            }
        }
    }
}
