/*
 * Holds one position's stored file name, date, user ID and blank flag.
 */
namespace HydraFlash
{
    using System;

    public class PositionState
    {
        public string FileName { get; set; }

        public DateTime Date { get; set; }

        public int UserID { get; set; }

        public bool Blank { get; set; }
    }
}
