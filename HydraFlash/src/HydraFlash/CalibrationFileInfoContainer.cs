/*
 * Groups calibration entries in a list, with a display description, a download folder and an
 * expanded-only flag.
 */
namespace HydraFlash
{
    using System.Collections.Generic;

    public class CalibrationFileInfoContainer : List<CalibrationInfo>
    {
        public string Description;
        public string WebFolder;

        public bool ExpandedOnly;
    }
}
