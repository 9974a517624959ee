/*
 * Holds process-wide state in plain static fields with no locking. Each field starts at its C#
 * default: null, false or an empty SizeF.
 */
using System.Drawing;

namespace HydraFlash.Forms
{
    static class globals
    {
        public static string ChipSerial;
        public static bool Online;
        public static bool Banned;
        public static bool ShowExpanded;
        public static bool OpFailed;
        public static bool PATSStatus;
        public static bool LocalFilesLocked;
        public static SizeF scaleFactor;
    }
}
