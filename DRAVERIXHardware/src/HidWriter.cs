using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace DRAVERIX.Hardware
{
    /// <summary>
    /// Writes HID reports to a device.
    /// </summary>
    internal sealed class HidWriter
    {
        /// <summary>
        /// Enqueue/dequeue lock.
        /// </summary>
        private object syncRoot;

        /// <summary>
        /// Buffer size. Used to compute writing progress.
        /// </summary>
        private const int BufferSize = 1;

        /// <summary>
        /// Consider disposed state of object.
        /// </summary>
        private bool disposed;

        /// <summary>
        /// The non managed overlapped structure.
        /// Reads from device use overlap structure with events instead of looped writes.
        /// </summary>
        private IntPtr nonManagedOverlapped = IntPtr.Zero;

        /// <summary>
        /// The terminate thread.
        /// </summary>
        private bool terminateThread;

        /// <summary>
        /// Holds event which will signal the thread it has to close.
        /// </summary>
        private IntPtr terminateThreadEventHandle;

        /// <summary>
        /// The real thread which will perform writing operations.
        /// </summary>
        private Thread writeThread;

        /// <summary>
        /// Handle to file. Used when communication with device.
        /// </summary>
        private SafeFileHandle fileHandle;

        /// <summary>
        /// Overlap structure.
        /// </summary>
        private NativeOverlapped overlap;

        /// <summary>
        /// Queue for reports to write.
        /// </summary>
        private Queue<HidReport> queue;

        /// <summary>
        /// Triggered when a report has beene sent to the device.
        /// </summary>
        public event HidReportEventHandler ReportSent;

        /// <summary>
        /// Initializes a new instance of the <see cref="HidWriter"/> class.
        /// </summary>
        /// <param name="path">The path.</param>
        public HidWriter(string path)
        {
            Win32.Hid.HIDP_CAPS capabilities = Hid.ReadCapabilities(path);

            // Output report length from the device capabilities; Write rejects any report of
            // another size.
            this.ReportSize = capabilities.OutputReportByteLength;

            // Native overlapped block so its address stays fixed while a write is pending.
            this.nonManagedOverlapped = Marshal.AllocHGlobal(Marshal.SizeOf(overlap));

            this.Path = path;
            this.queue = new Queue<HidReport>();
            this.syncRoot = new object();
        }

        /// <summary>
        /// Finalizes an instance of the <see cref="HidWriter"/> class.
        /// Use C# destructor syntax for finalization code.
        /// This destructor will run only if the Dispose method does not get called.
        /// It gives your base class the opportunity to finalize.
        /// Do not provide destructors in types derived from this class.
        /// </summary>
        ~HidWriter()
        {
            // Do not re-create Dispose clean-up code here.
            // Calling Dispose(false) is optimal in terms of
            // readability and maintainability.
            this.Dispose(false);
        }

        /// <summary>
        /// Gets device path.
        /// </summary>
        public string Path
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets report size.
        /// </summary>
        public int ReportSize
        {
            get;
            private set;
        }

        /// <summary>
        /// Releases all resources used by this <see cref="HidWriter"/>.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources
        /// </summary>
        /// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
        private void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    // Free other state (managed objects).
                    this.Disconnect();

                    // The queue is cleared under the same lock Write uses, so no report is added
                    // halfway through.
                    lock (this.syncRoot)
                    {
                        this.queue.Clear();
                    }
                }

                if (this.nonManagedOverlapped != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(this.nonManagedOverlapped);
                    this.nonManagedOverlapped = IntPtr.Zero;
                }

                this.disposed = true;
            }
        }

        /// <summary>
        /// Raises the ReportSent event.
        /// </summary>
        private void OnReportSent(HidReport[] reports)
        {
            HidReportEventHandler reportSent = this.ReportSent;
            if (reportSent != null)
            {
                reportSent(this, new HidReportEventArgs(reports));
            }
        }

        /// <summary>
        /// Connects the queue and creates a endpoint for HID devices.
        /// </summary>
        public void Connect()
        {
            this.Disconnect();

            this.fileHandle = Win32.Kernel32.CreateFile(
                this.Path,
                Win32.Kernel32.GENERIC_WRITE,
                Win32.Kernel32.FILE_SHARE_READ | Win32.Kernel32.FILE_SHARE_WRITE,
                IntPtr.Zero,
                Win32.Kernel32.OPEN_EXISTING,
                Win32.Kernel32.FILE_FLAG_OVERLAPPED,
                0);

            // When the open fails no write thread starts and queued reports stay in the queue.
            if (!this.fileHandle.IsInvalid)
            {
                // Read and write events.
                this.terminateThreadEventHandle = Win32.Kernel32.CreateEvent(IntPtr.Zero, true, false, string.Empty);
                this.overlap = new NativeOverlapped();
                this.overlap.EventHandle = Win32.Kernel32.CreateEvent(IntPtr.Zero, true, false, string.Empty);
                this.overlap.OffsetHigh = 0;
                this.overlap.OffsetLow = 0;

                this.StartThread();
            }
        }

        /// <summary>
        /// Disconnects the queue and allow no more writes to HID device.
        /// </summary>
        public void Disconnect()
        {
            this.StopThread();

            // Terminate the thread before disposing the handle.
            if (this.fileHandle != null)
            {
                // Dispose handle.
                this.fileHandle.Dispose();
                this.fileHandle = null;
            }
        }

        /// <summary>
        /// Creates and starts the thread.
        /// </summary>
        private void StartThread()
        {
            // Reset before starting so a writer that was stopped earlier can run again.
            this.terminateThread = false;

            // Create thread.
            this.writeThread = new Thread(this.WriteThreadProc);
            this.writeThread.Name = "Hid Write Thread";
            this.writeThread.IsBackground = true;
            this.writeThread.Start();
        }

        /// <summary>
        /// Stops the thread.
        /// </summary>
        private void StopThread()
        {
            if (this.writeThread != null)
            {
                // The flag stops the loop between writes and the event wakes a pending wait; both
                // are needed because the loop may be sleeping or blocked on a write.
                if (this.writeThread.IsAlive)
                {
                    // Ask the thread to exit.
                    this.terminateThread = true;
                    Win32.Kernel32.SetEvent(this.terminateThreadEventHandle);
                    this.writeThread.Join();
                }

                this.writeThread = null;
            }
        }

        /// <summary>
        /// Implements the thread procedure.
        /// </summary>
        private void WriteThreadProc()
        {
            // The overlap is copied to native memory once, including its event handle, before any
            // write is issued.
            Marshal.StructureToPtr(this.overlap, this.nonManagedOverlapped, false);

            // Index 0 is write completion and index 1 is termination, matching the WAIT_OBJECT_0 +
            // n cases.
            IntPtr[] waitHandles = new IntPtr[2];
            waitHandles[0] = this.overlap.EventHandle;
            waitHandles[1] = this.terminateThreadEventHandle;

            // Using overlapped we can issue read individually and than wait for a completion or termination using WaitForMultipleObjects.
            while (!this.terminateThread)
            {
                var availableReports = 0;
                lock (this.syncRoot)
                {
                    // The count is taken once under the lock; reports added later are handled on
                    // the next pass.
                    availableReports = this.queue.Count;
                }

                if (availableReports > 0)
                {
                    var processedCount = 0;
                    while (processedCount < availableReports)
                    {
                        // One report per WriteFile, since BufferSize is 1.
                        var reportsPerRequest = BufferSize;

                        // Create buffer containing all values to write.
                        var bufferToSend = new byte[reportsPerRequest * this.ReportSize];

                        var sentReports = new List<HidReport>();

                        lock (this.syncRoot)
                        {
                            for (var reportCount = 0; reportCount < reportsPerRequest; reportCount++)
                            {
                                // Dequeue cannot fail here: only this thread removes items, and
                                // the count was read earlier.
                                var report = this.queue.Dequeue();
                                report.Timestamp = DateTime.Now;
                                // Exactly ReportSize bytes are copied; Write has already checked
                                // the data length.
                                Buffer.BlockCopy(report.Data, 0, bufferToSend, reportCount * this.ReportSize, this.ReportSize);
                                sentReports.Add(report);
                            }
                        }

                        // Write to device.
                        var numberOfBytesWritten = 0;

                        var writeOk = Win32.Kernel32.WriteFile(
                            this.fileHandle,
                            bufferToSend,
                            bufferToSend.Length,
                            ref numberOfBytesWritten,
                            this.nonManagedOverlapped);

                        // Verify writing operation on device.
                        if (!writeOk)
                        {
                            var error = Win32.Kernel32.GetLastError();
                            // Only a pending write is waited for; any other error falls through
                            // with writeOk false.
                            if (error == Win32.Kernel32.ERROR_IO_PENDING)
                            {
                                var res = Win32.Kernel32.WaitForMultipleObjects(waitHandles.Length, waitHandles, false, Win32.Kernel32.INFINITE);
                                switch (res)
                                {
                                    case Win32.Kernel32.WAIT_OBJECT_0 + 0:
                                        writeOk = true;
                                        break;

                                    case Win32.Kernel32.WAIT_OBJECT_0 + 1:
                                        this.terminateThread = true;
                                        // The pending write is cancelled and waited for, so the handle and
                                        // the native overlap are not released while the driver uses them.
                                        Win32.Kernel32.CancelIo(this.fileHandle);
                                        Win32.Kernel32.GetOverlappedResult(this.fileHandle, this.nonManagedOverlapped, ref numberOfBytesWritten, true);
                                        break;

                                    case Win32.Kernel32.WAIT_TIMEOUT:
                                    default:
                                        Win32.Kernel32.CancelIo(this.fileHandle);
                                        break;
                                }

                                // The manual-reset completion event is cleared so the next write's
                                // wait blocks until that write finishes.
                                Win32.Kernel32.ResetEvent(this.overlap.EventHandle);
                            }
                        }

                        processedCount += reportsPerRequest;

                        // Raise events for the reports that were written.
                        if (writeOk)
                        {
                            this.OnReportSent(sentReports.ToArray());
                        }
                    }
                }
                else
                {
                    // Polls every 10 ms while the queue is empty instead of waiting on a signal.
                    Thread.Sleep(10);
                }
            }
        }

        /// <summary>
        /// Writes.
        /// </summary>
        public void Write(HidReport report)
        {
            if (report.Data != null)
            {
                if (report.Data.Length == this.ReportSize)
                {
                    lock (this.syncRoot)
                    {
                        this.queue.Enqueue(report);
                    }
                }
                else
                {
                    // Size mismatch is rejected at enqueue time so the write thread can copy a
                    // fixed ReportSize.
                    throw new ArgumentException(string.Format("Cannot write report with a size of '{0}'. Target device expects reports of size '{1}'.", report.Data.Length, this.ReportSize));
                }
            }
            else
            {
                throw new ArgumentException("Cannot write report. Data component is missing.");
            }
        }

        /// <summary>
        /// Writes array of reports.
        /// </summary>
        /// <param name="reports">Reports to write.</param>
        public void Write(HidReport[] reports)
        {
            // The whole array is enqueued under one lock so it stays together in order; Monitor is
            // reentrant, so the nested lock in Write does not deadlock.
            lock (this.syncRoot)
            {
                foreach (HidReport report in reports)
                {
                    this.Write(report);
                }
            }
        }
    }
}
