// Stand-in: an open handle on the simulated Hydra chip (HydraChip.cs), behind the Win32 stand-ins.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace DRAVERIX.Hardware.Win32
{
    /// <summary>
    /// A handle opened on one device path. A reading handle queues the reports the chip sends;
    /// they are copied out only on the thread that reads, so a pending read's buffer is never
    /// written after its reader has gone.
    /// </summary>
    internal sealed class HidFile
    {
        private readonly Queue<byte[]> reports = new Queue<byte[]>();
        private IntPtr pendingBuffer;
        private int pendingSize;
        private IntPtr completion;

        public HidFile(SafeFileHandle handle, string path)
        {
            Handle = handle;
            Path = path;
        }

        public SafeFileHandle Handle { get; private set; }

        public string Path { get; private set; }

        /// <summary>
        /// Queues the reports of one message together and completes a pending read.
        /// </summary>
        public void Push(List<byte[]> message)
        {
            lock (reports)
            {
                foreach (byte[] report in message)
                {
                    reports.Enqueue(report);
                }
                if (completion != IntPtr.Zero)
                {
                    Kernel32.SetEvent(completion);
                }
            }
        }

        public bool Read(IntPtr buffer, int size, ref int read, IntPtr overlapped)
        {
            lock (reports)
            {
                if (reports.Count > 0)
                {
                    read = Take(buffer, size);
                    return true;
                }
                pendingBuffer = buffer;
                pendingSize = size;
                completion = ((NativeOverlapped)Marshal.PtrToStructure(overlapped, typeof(NativeOverlapped))).EventHandle;
                return false;
            }
        }

        public bool Complete(ref int read)
        {
            lock (reports)
            {
                read = Take(pendingBuffer, pendingSize);
                completion = IntPtr.Zero;
                return true;
            }
        }

        public void Cancel()
        {
            lock (reports)
            {
                completion = IntPtr.Zero;
            }
        }

        private int Take(IntPtr buffer, int size)
        {
            int read = 0;
            while (reports.Count > 0 && read + HydraChip.ReportSize <= size)
            {
                Marshal.Copy(reports.Dequeue(), 0, buffer + read, HydraChip.ReportSize);
                read += HydraChip.ReportSize;
            }
            return read;
        }
    }
}
