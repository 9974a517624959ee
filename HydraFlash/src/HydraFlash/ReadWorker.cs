/*
 * Reads one calibration position from the hardware into a Hardware.PositionSize buffer in
 * 4096-byte chunks. It reports percentage progress after each chunk and returns the byte array as
 * the result.
 */
using System;
using System.ComponentModel;

namespace HydraFlash
{
    public class ReadWorker : BackgroundWorker
    {
        public ReadWorker()
        {
            WorkerReportsProgress = true;
        }

        /// <summary>
        /// e.Argument must be a boxed int position; anything else throws InvalidCastException when
        /// unboxed.
        /// </summary>
        protected override void OnDoWork(DoWorkEventArgs e)
        {
            //  Turn the argument into an int
            int position = (int)e.Argument;

            //  Calculate the address of the position that we want to read
            int address = Hardware.GetInfo().GetPositionAddress(position);

            //  Initialize the var to save the calibration into
            byte[] calibration = new byte[Hardware.PositionSize];

            // This is the chunk size; the last chunk is shorter when PositionSize is not a
            // multiple, so 10000 bytes gives 4096, 4096 and 1808.
            int length = 4096;

            int offset = 0;

            while (offset < calibration.Length)
            {
                int count = Math.Min(calibration.Length - offset, length);

                //  Read the calibration data from the hardware and put into byte array
                byte[] data = Hardware.Read(address + offset, count);
                // Hardware.Read must return at least count bytes or BlockCopy throws.
                Buffer.BlockCopy(data, 0, calibration, offset, count);
                offset += count;

                //  Calculate the progress after the block we just read
                int progress = (int)(offset * 100f / calibration.Length);

                //  Report the progress to the calling worker
                ReportProgress(progress, null);
            }

            //  Set the results of the worker
            e.Result = calibration;
        }
    }
}
