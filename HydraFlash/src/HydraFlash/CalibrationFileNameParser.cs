/*
 * Splits calibration file names of the form HEXNAME[_HP]_OPERATION..., such as
 * AY428_KND_190_P_18.efu, into their parts and turns the operation code into readable text.
 * GetHexName decides where the hex name ends, and GetHP reads the digits that may follow it.
 * GetDescription uses the lengths of both, taken from GetHexNameSize and GetHPTextSize, to find
 * where the operation code starts. All offsets are character counts in the original name, so the
 * parts must line up with the raw text for the later substrings to land on the right characters.
 */
using System;
using System.Collections.Generic;

namespace HydraFlash
{
    /// <summary>
    /// Stateless; every method takes the full file name and recomputes the parts it needs.
    /// </summary>
    static class CalibrationFileNameParser
    {
        #region Public Methods

        /// <summary>
        /// Calculates the size of the hex portion of the calibration filename
        /// </summary>
        /// <param name="fileName">Calibration filename</param>
        /// <returns>Size of the hex portion of the fileName</returns>
        internal static int GetHexNameSize(string fileName)
        {
            string hexPortion = GetHexName(fileName);

            if (!string.IsNullOrEmpty(hexPortion))
            {
                // This is the length of the trimmed, rejoined parts: for AY428_KND_SS_190_d_18.bin
                // it is 9 ("AY428_KND"). Spaces around a part are not counted.
                return hexPortion.Length;
            }

            return 0;
        }

        /// <summary>
        /// Extracts the Hex Name (i.e. AY428_KND from AY428_KND_SS_190_d_18.bin)
        /// </summary>
        /// <param name="fileName">Calibration filename</param>
        /// <returns>Hex Name</returns>
        internal static string GetHexName(string fileName)
        {
            // A null file name throws here. Repeated underscores are collapsed by
            // RemoveEmptyEntries.
            string[] fileNameParts = fileName.Split(new string[] { "_" }, StringSplitOptions.RemoveEmptyEntries);

            for (int i = 0; i < fileNameParts.Length; i++)
            {
                fileNameParts[i] = fileNameParts[i].Trim();
            }

            if (fileNameParts.Length > 0)
            {
                // A first part of five characters or fewer is joined with the next part: "AY428"
                // (5) plus "KND" gives "AY428_KND". A six-character first part such as "AY428X"
                // stands alone.
                if (fileNameParts[0].Length <= 5 && fileNameParts.Length > 1)
                {
                    return string.Format("{0}_{1}", fileNameParts[0], fileNameParts[1]);
                }

                // Also covers a short first part with nothing after it, such as "AY428" alone.
                return fileNameParts[0];
            }

            // Reached only for an empty name or one made only of underscores.
            return "";
        }

        /// <summary>
        /// Calculates the size of the HP portion of the filename
        /// </summary>
        /// <param name="fileName">Calibration filename</param>
        /// <returns>Size of the HP portion of the fileName</returns>
        internal static int GetHPTextSize(string fileName)
        {
            int? hP = GetHP(fileName);

            if (hP.HasValue)
            {
                // This is the number of digits in the parsed value: 190 gives 3.
                return hP.ToString().Length;
            }

            return 0;
        }

        /// <summary>
        /// Extracts the HP from the calibration filename
        /// </summary>
        /// <param name="fileName">Calibration filename</param>
        /// <returns>HP</returns>
        internal static int? GetHP(string fileName)
        {
            int hexNameSize = GetHexNameSize(fileName);

            // A name with no part after the hex name has no HP
            if (hexNameSize + 1 >= fileName.Length)
            {
                return null;
            }

            // Strip off the first part of the filename
            //    AY428_AXC_190_D_18.bin -> 190_D_18.bin

            string hpPortion = fileName.Substring(hexNameSize + 1, fileName.Length - (hexNameSize + 1));
            int endPos = 0;

            // Stops at the first character above '9' in character order, such as a letter or '_'.
            // Characters below '9', like '.', '-' or a space, do not stop it and make the TryParse
            // below fail.
            for (; endPos < hpPortion.Length; endPos++)
            {
                if (hpPortion[endPos] > '9')
                {
                    break;
                }
            }

            // endPos 0 means the text starts with a letter, as in "SS_190_d_18.bin", so there is
            // no HP. endPos equal to the length means the rest is all digits with no operation
            // after it, which also gives null.
            if ((endPos > 0) && (endPos < hpPortion.Length))
            {
                int hp = 0;

                // Example: "190_D_18.bin" gives endPos 3, so "190" parses to 190.
                if (int.TryParse(hpPortion.Substring(0, endPos), out hp))
                {
                    return hp;
                }
            }

            return null;
        }

        /// <summary>
        /// Maps the operation code in a calibration file name to a description. It returns "" when
        /// nothing follows the hex name and HP. Trace for AY428_KND_SS_190_d_18.bin: hex 9, HP 0,
        /// start 9, operation text "SS_190_d_18.bin", code "SS", result "Smoke Show".
        /// </summary>
        internal static string GetDescription(string fileName)
        {
            int hexNameSize = GetHexNameSize(fileName);
            int hpTextSize = GetHPTextSize(fileName);

            // The sum is the index of the character just before the operation text. With no HP
            // that character is the separator; with an HP it is the last HP digit, because only
            // one separator is counted.
            int operationNameStart = hexNameSize + hpTextSize;

            // Skip the separator after a separate HP (AY428_KND_190_P_18.efu)
            if (hpTextSize > 0 && operationNameStart + 1 < fileName.Length && fileName[operationNameStart + 1] == '_')
            {
                // For AY428_KND_190_P_18.efu, 9 + 3 = 12 is the '0' of 190 and index 13 is '_'.
                // The start moves to 13, so the operation text becomes "P_18.efu".
                operationNameStart++;
            }

            if (operationNameStart < fileName.Length)
            {
                // This is the part of the filename after the hex/HP part
                string operationName = fileName.Substring(operationNameStart + 1, fileName.Length - (operationNameStart + 1));

                // Empty when the name ends right after the separator following the hex name or HP.
                if (!string.IsNullOrEmpty(operationName))
                {
                    int operationEndIndex = 0;
                    // If no separator or digit is found, the whole remaining text is the code, so
                    // "AY428_KND_SS" gives "SS".
                    string name = operationName;
                    int? operationValue = null;

                    // Find the first non alpha character
                    for (; operationEndIndex < operationName.Length; operationEndIndex++)
                    {
                        // A space, '_' or '.' ends the code with no value: "P_18.efu" gives "P".
                        if ((operationName[operationEndIndex] == ' ') ||
                            (operationName[operationEndIndex] == '_') ||
                            (operationName[operationEndIndex] == '.'))
                        {
                            name = operationName.Substring(0, operationEndIndex);
                            break;
                        }
                        else if ((operationName[operationEndIndex] >= '0') &&
                                 (operationName[operationEndIndex] <= '9'))
                        {
                            // Digits directly after the letters form a value: "HI1200_x.bin" gives
                            // code "HI" and value 1200, described as "1200 RPM High Idle".
                            name = operationName.Substring(0, operationEndIndex);

                            int i = operationEndIndex;

                            for (; i < operationName.Length; i++)
                            {
                                if ((operationName[i] > '9') || (operationName[i] < '0'))
                                {
                                    break;
                                }
                            }

                            int opVal = 0;
                            string sop = operationName.Substring(operationEndIndex, i - operationEndIndex);

                            // A digit run too long for an int fails TryParse and leaves the value
                            // null, which the descriptions show as 0.
                            if (int.TryParse(sop, out opVal))
                            {
                                operationValue = opVal;
                            }

                            break;
                        }
                    }

                    // The match ignores case, so "d" and "D" both give "Daily Driver". Codes
                    // ending in VB and HS are matched as whole codes, such as "PVB", not as a base
                    // code plus a suffix. Codes that take a value print 0 when none was given.
                    switch (name.ToUpper())
                    {
                        case "S":
                            return "Factory Stock";

                        case "MS":
                            return "Modified Stock";

                        case "NS":
                            return "No Start";

                        case "AT":
                        case "DP":
                            return "Theft Mode / Dead Pedal";

                        case "WM":
                            return "Whisper Mode";

                        case "HI":
                            return string.Format("{0} RPM High Idle", operationValue.GetValueOrDefault(0));

                        case "T":
                            return "Towing";

                        case "TB":
                            return "Towing with Exh. Brake";

                        case "FS":
                            return "Fuel Sipper";

                        case "D":
                        case "DD":
                            return "Daily Driver";

                        case "P":
                            return "Performance";

                        case "R":
                            return "Racing";

                        case "X":
                        case "EX":
                            return "Extreme";

                        case "SS":
                            return "Smoke Show";

                        case "LI":
                            return "Lope Idle";

                        case "SP":
                            return string.Format("Sled Pull - Gear {0} Locked", operationValue.GetValueOrDefault(0));

                        case "V":
                        case "VM":
                            return string.Format("{0} MPH Valet Mode", operationValue.GetValueOrDefault(0));

                        case "SL":
                            return string.Format("{0} MPH Speed Limiter", operationValue.GetValueOrDefault(0));

                        case "TD":
                            return string.Format("{0} MPH Teen Driver", operationValue.GetValueOrDefault(0));

                        case "SVB":
                            return "Factory Stock w/Modified Valve Body";
                        case "MSVB":
                            return "Modified Stock w/Modified Valve Body";
                        case "NSVB":
                            return "No Start w/Modified Valve Body";
                        case "ATVB":
                        case "DPVB":
                            return "Theft Mode / Dead Pedal w/Modified Valve Body";
                        case "WMVB":
                            return "Whisper Mode w/Modified Valve Body";
                        case "HIVB":
                            return string.Format("{0} RPM High Idle w/Modified Valve Body", operationValue.GetValueOrDefault(0));
                        case "TVB":
                            return "Towing w/Modified Valve Body";
                        case "TBVB":
                            return "Towing with Exh. Brake w/Modified Valve Body";
                        case "FSVB":
                            return "Fuel Sipper w/Modified Valve Body";
                        case "DVB":
                        case "DDVB":
                            return "Daily Driver w/Modified Valve Body";
                        case "PVB":
                            return "Performance w/Modified Valve Body";
                        case "RVB":
                            return "Racing w/Modified Valve Body";
                        case "XVB":
                        case "EXVB":
                            return "Extreme w/Modified Valve Body";
                        case "SSVB":
                            return "Smoke Show w/Modified Valve Body";
                        case "LIVB":
                            return "Lope Idle w/Modified Valve Body";
                        case "SPVB":
                            return string.Format("Sled Pull - Gear {0} Locked w/Modified Valve Body", operationValue.GetValueOrDefault(0));
                        case "VVB":
                        case "VMVB":
                            return string.Format("{0} MPH Valet Mode w/Modified Valve Body", operationValue.GetValueOrDefault(0));
                        case "SLVB":
                            return string.Format("{0} MPH Speed Limiter w/Modified Valve Body", operationValue.GetValueOrDefault(0));
                        case "TDVB":
                            return string.Format("{0} MPH Teen Driver w/Modified Valve Body", operationValue.GetValueOrDefault(0));

                        case "SHS":
                            return "Factory Stock w/Hybrid Shift Strategy";
                        case "MSHS":
                            return "Modified Stock w/Hybrid Shift Strategy";
                        case "NSHS":
                            return "No Start w/Hybrid Shift Strategy";
                        case "ATHS":
                        case "DPHS":
                            return "Theft Mode / Dead Pedal w/Hybrid Shift Strategy";
                        case "WMHS":
                            return "Whisper Mode w/Hybrid Shift Strategy";
                        case "HIHS":
                            return string.Format("{0} RPM High Idle w/Hybrid Shift Strategy", operationValue.GetValueOrDefault(0));
                        case "THS":
                            return "Towing w/Hybrid Shift Strategy";
                        case "TBHS":
                            return "Towing with Exh. Brake w/Hybrid Shift Strategy";
                        case "FSHS":
                            return "Fuel Sipper w/Hybrid Shift Strategy";
                        case "DHS":
                        case "DDHS":
                            return "Daily Driver w/Hybrid Shift Strategy";
                        case "PHS":
                            return "Performance w/Hybrid Shift Strategy";
                        case "RHS":
                            return "Racing w/Hybrid Shift Strategy";
                        case "XHS":
                        case "EXHS":
                            return "Extreme w/Hybrid Shift Strategy";
                        case "SSHS":
                            return "Smoke Show w/Hybrid Shift Strategy";
                        case "LIHS":
                            return "Lope Idle w/Hybrid Shift Strategy";
                        case "SPHS":
                            return string.Format("Sled Pull - Gear {0} Locked w/Hybrid Shift Strategy", operationValue.GetValueOrDefault(0));
                        case "VHS":
                        case "VMHS":
                            return string.Format("{0} MPH Valet Mode w/Hybrid Shift Strategy", operationValue.GetValueOrDefault(0));
                        case "SLHS":
                            return string.Format("{0} MPH Speed Limiter w/Hybrid Shift Strategy", operationValue.GetValueOrDefault(0));
                        case "TDHS":
                            return string.Format("{0} MPH Teen Driver w/Hybrid Shift Strategy", operationValue.GetValueOrDefault(0));

                        // An empty code, where the operation text starts with a separator, also
                        // lands here as "Unknown Format - ".
                        default:
                            return string.Format("Unknown Format - {0}", name.ToUpper());
                    }
                }
            }

            // Reached when the hex name and HP cover the whole name.
            return "";
        }

        #endregion Public Methods
    }
}
