namespace HydraFlash
{
    static class ECUTypes
    {
        // The PATS calibration type (EEC_Type.ECM216KPATS in Calibrations)
        public const byte E38 = 4;
    }
}
