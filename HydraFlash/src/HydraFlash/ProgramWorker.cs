/*
 * Erases or programs calibration positions on the hardware in the background and reports one
 * combined percentage. OnDoWork either handles a single position or walks all
 * Hardware.PositionCount positions through ProcessPosition. ProcessPosition either erases a
 * position, or retrieves a calibration, stamps its header and writes it through ProgramPosition.
 * Progress for the writing stage arrives from the shared Hardware.ProgrammingProgress event, which
 * is subscribed only while OnDoWork runs. The status field is shared by all these steps and passed
 * with each report, so listeners see the same object changing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using HydraFlash.Forms;

namespace HydraFlash
{
    class ProgramWorker : BackgroundWorker
    {
        #region Private Fields

        /// <summary>
        /// Holds one entry per position in the multi-position form; a null entry is passed through
        /// to Hardware's checks.
        /// </summary>
        private CalibrationInfo?[] calibrations;
        /// <summary>
        /// Set only by the single-position constructor and stays 0 otherwise.
        /// </summary>
        private int position;
        private ProgramWorkerStatus status;

        #endregion Private Fields

        #region Public Methods

        /// <summary>
        /// The array is indexed by position up to Hardware.PositionCount, so it needs at least that
        /// many entries. The exception is an array of exactly one entry, which OnDoWork treats as
        /// position 0.
        /// </summary>
        public ProgramWorker(CalibrationInfo?[] calibrations)
        {
            WorkerReportsProgress = true;

            this.calibrations = calibrations;
        }

        /// <summary>
        /// Wraps the calibration in a one-element array so OnDoWork takes its single-position
        /// branch.
        /// </summary>
        public ProgramWorker(int position, CalibrationInfo? calibration)
        {
            WorkerReportsProgress = true;

            this.position = position;
            this.calibrations = new CalibrationInfo?[]{calibration};
        }

        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// Calculates overall progress based on process of one or more positions and progress in the current position
        /// </summary>
        /// <param name="positionProgress">Progress of function in current position</param>
        /// <returns>Overall progress</returns>
        private int GetOverallProgress(int positionProgress)
        {
            // Maps position progress into this position's slice of the whole. With 4 positions to
            // process, index 1 and position progress 50, the slice is 25 to 50 and the result is
            // 25 + 12.5, cut to 37.
            float lowPercent = status.ProcessingPosition * 100f / status.PositionsToProcess;
            float highPercent = (status.ProcessingPosition + 1) * 100f / status.PositionsToProcess;

            float inc = positionProgress / 100f * (highPercent - lowPercent);

            return (int)(lowPercent + inc);
        }

        protected override void OnDoWork(DoWorkEventArgs e)
        {
            // Subscribed before any position is handled so programming callbacks reach this
            // worker; the finally removes it even when a step throws. A new delegate for the same
            // method and instance compares equal, so the removal matches.
            Hardware.ProgrammingProgress += new ProgressChangedEventHandler(Hardware_ProgrammingProgress);

            try
            {
                List<int> processedPositions = new List<int>();
                status = new ProgramWorkerStatus();

                // A single-entry array always takes this branch and uses the position field.
                if (calibrations.Length == 1)
                {
                    status.PositionsToProcess = 1;
                    status.ProcessingPosition = 0;
                    if (ProcessPosition(position, calibrations[0]))
                        processedPositions.Add(position);
                }
                else
                {
                    // Only positions that need work count towards the total, so skipped positions
                    // take no share of the bar.
                    status.PositionsToProcess = Hardware.GetRequiresEditCount(calibrations);
                    status.ProcessingPosition = 0;

                    for (int i = 0; i < Hardware.PositionCount; i++)
                    {
                        if (this.ProcessPosition(i, calibrations[i]))
                        {
                            // Advanced only for positions actually handled, which matches the
                            // count above.
                            status.ProcessingPosition++;
                            processedPositions.Add(i);
                        }
                    }
                }

                // The result is an int array of the positions that were erased or programmed, in
                // the order they were handled.
                e.Result = processedPositions.ToArray();

            }

            finally
            {
                Hardware.ProgrammingProgress -= new ProgressChangedEventHandler(Hardware_ProgrammingProgress);
            }
        }

        private bool ProcessPosition(int position, CalibrationInfo? calibration)
        {
            // Erasing takes precedence: when RequiresErasing is true, programming is not checked
            // in this pass.
            if (Hardware.RequiresErasing(position, calibration))
            {
                // Set the position in the status object
                status.Position = position;

                //*** 0% Overall Status
                status.PositionProgress = 0;
                status.Operation = ProgramWorkerOperation.ErasingPosition;
                this.ReportProgress(GetOverallProgress(0), status);

                //
                // Erase the position
                //
                Hardware.ClearPosition(position);

                //
                // Update information on the position
                //
                Hardware.SetCalibrationInfo(position, null);

                //*** 100% Overall Status
                status.PositionProgress = 100;
                status.Operation = ProgramWorkerOperation.ErasingPosition;
                this.ReportProgress(GetOverallProgress(100), status);
                
                // true tells OnDoWork to count this position as processed.
                return true;
            }
            else if (Hardware.RequiresProgramming(position, calibration))
            {
                // Set the position in the status object
                status.Position = position;

                // Program the position
                CalibrationHeader calheader = ProgramPosition(position, calibration);

                //
                // Update information on the position
                //
                CalibrationInfo info = calibration.Value;

                // Only say that the calibration was programmed if it didnt fail
                info.Programmed = !globals.OpFailed;
                
                // The date and user ID come from the header stamped in ProgramPosition, so the
                // stored info matches what was written.
                info.Date = calheader.Date;
                info.UserID = calheader.UserID;

                // Get the PATS information from the ECU Type
                if (calheader.ECUType == HydraFlash.ECUTypes.E38)
                    info.PATS = true;
                else
                    info.PATS = false;

                // Stored even when the operation failed, with Programmed set to false.
                Hardware.SetCalibrationInfo(position, info);

                return true;
            }
            else
                return false;
        }

        private CalibrationHeader ProgramPosition(int position, CalibrationInfo? calibration)
        {
            // calibration must have a value here; a null one throws InvalidOperationException.
            CalibrationInfo info = calibration.Value;
            
            //*** 0% Overall Status
            status.PositionProgress = 0;
            status.Operation = ProgramWorkerOperation.RetreivingCalibration;
            this.ReportProgress(GetOverallProgress(0), status);

            //
            // Read the calibration file
            //
            byte[] data = Calibrations.GetCalibrationData(calibration.Value);

            //*** 10% Overall Status
            status.PositionProgress = 10;
            status.Operation = ProgramWorkerOperation.RetreivingCalibration;
            this.ReportProgress(GetOverallProgress(10), status);

            // Create header with user and date information for calibration
            CalibrationHeader calheader = Calibrations.GetHeader(data);
            calheader.FileName = info.FileName;
            calheader.Source = info.Source;
            calheader.Date = DateTime.Now;
            // A missing user ID is stamped as 0. The changed header must end up in data itself,
            // since that array is what Hardware.ProgramPosition writes.
            calheader.UserID = UserRegistration.Current.ID.GetValueOrDefault(0);

            // Replace header in calibration file
            Calibrations.ReplaceCalibrationHeader(calheader, data);

            //*** 10% Overall Status
            status.PositionProgress = 10;
            status.Operation = ProgramWorkerOperation.ErasingPosition;
            this.ReportProgress(GetOverallProgress(10), status);

            //
            // Erase the position
            //
            Hardware.ErasePosition(position);

            //*** 20% Overall Status
            status.PositionProgress = 20;
            status.Operation = ProgramWorkerOperation.ErasingPosition;
            // 20% is also the starting point of the range that Hardware_ProgrammingProgress fills.
            this.ReportProgress(GetOverallProgress(20), status);

            //*** 20% Overall Status
            status.PositionProgress = 20;
            status.Operation = ProgramWorkerOperation.ProgrammingCalibration;
            this.ReportProgress(GetOverallProgress(20), status);

            //
            // Program the position
            //
            Hardware.ProgramPosition(position, data);

            // Returned so ProcessPosition can record the stamped date and user ID.
            return calheader;
        }

        /// <summary>
        /// Handles Hardware.ProgrammingProgress, attached only during OnDoWork, and reports against
        /// whatever position status currently names.
        /// </summary>
        private void Hardware_ProgrammingProgress(object sender, ProgressChangedEventArgs e)
        {
            // Hardware progress occupies the last 80% of the position progress
            int positionProgress = (int)(e.ProgressPercentage * 0.8f);

            //*** 20-100% Overall Status
            status.PositionProgress = positionProgress + 20;
            // Example: a hardware report of 50% gives 40 + 20 = 60% of the position.
            status.Operation = ProgramWorkerOperation.ProgrammingCalibration;
            this.ReportProgress(GetOverallProgress(positionProgress + 20), status);
        }

        #endregion Private Methods
    }
}
