#pragma warning disable 1591 // publik kommentarer

using System.Windows.Forms;

using HydraFlash.Controls;


namespace HydraFlash
{
    /// -----------------------------------------------------------------------------
    /// enum: ProgramWorkerOperation
    /// <summary>operationer udført af programmeringstråden</summary>
    /// -----------------------------------------------------------------------------
    internal enum ProgramWorkerOperation
    {
        /// <summary>behandlingstrin igangsat</summary>
        ProcessingPosition = 0,
        /// <summary>modtager kalibrering</summary>
        RetreivingCalibration,
        /// <summary>sletter position (efter hentning)</summary>
        ErasingPosition,
        /// <summary>tilfører position en kalibrering</summary>
        ProgrammingCalibration,
    }


    /// -----------------------------------------------------------------------------
    /// struct: ProgramWorkerStatus
    /// <summary>udgør programmeringstrådens statusoplysninger</summary>
    /// -----------------------------------------------------------------------------
    internal struct ProgramWorkerStatus
    {
        /// <summary>aktuel programmeringsposition</summary>
        public int Position;
        /// <summary>fremskridt for aktuel programmeringsposition</summary>
        public int PositionProgress;
        /// <summary>antal positioner som skal programmeres</summary>
        public int PositionsToProcess;
        /// <summary>indikerer at trådrutinen er ved at bearbejde en programmeringsposition</summary>
        public int ProcessingPosition;
        /// <summary>aktuelt operationstrin</summary>
        public ProgramWorkerOperation Operation;
    }
}
