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

            int position = 0;

            while (position < content.Length)
            {
                int count = Math.Min(content.Length - position, length);
                byte[] data = Hardware.ReadECU(address + position, count);
                Buffer.BlockCopy(data, 0, content, position, count);
                position += count;

                int progress = (int)(position * 100f / content.Length);

                ReportProgress(progress, null);
            }

            e.Result = content;
        }
    }
}
