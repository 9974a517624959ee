/*
 * Reads a fixed 0x40000-byte (256 KiB) image from the ECU, starting at address 0, in 1024-byte
 * requests. It reports progress after each request and returns the bytes as the result.
 */
using System;
using System.ComponentModel;

namespace HydraFlash
{
    class ReadECUWorker : BackgroundWorker
    {
        public ReadECUWorker()
        {
            WorkerReportsProgress = true;
        }

        protected override void OnDoWork(DoWorkEventArgs e)
        {
            int address = 0;

            byte[] content = new byte[0x40000];
            int length = 1024;

            int offset = 0;

            while (offset < content.Length)
            {
                // Each read must return at least count bytes, otherwise BlockCopy throws.
                int count = Math.Min(content.Length - offset, length);
                byte[] data = Hardware.ReadECU(address + offset, count);
                Buffer.BlockCopy(data, 0, content, offset, count);
                offset += count;

                int progress = (int)(offset * 100f / content.Length);

                ReportProgress(progress, null);
            }

            e.Result = content;
        }
    }
}
