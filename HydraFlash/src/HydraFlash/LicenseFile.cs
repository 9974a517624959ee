/*
 * Builds a license from a colon-separated manifest: customer name, permission flags and download
 * catalogs grouped into calibration containers. A first pass walks the manifest line by line. "1"
 * lines open a folder section, "2" lines set the current hex name and label, "3" lines add
 * individual files, and "8" lines set flags. If the manifest grants the expanded library, a second
 * pass downloads an index of injector strategies and then one list per strategy. It parses those
 * with the same line grammar into expanded-only containers. Standard "_cal" sections are filled
 * from Calibrations.GetStandardFileNames by name prefix instead of from "3" lines.
 */
namespace HydraFlash
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    /// <summary>
    /// Holds the parsed license; every field keeps its default when its manifest line is absent.
    /// </summary>
    internal sealed class LicenseFile
    {
        public string CustomerName { get; set; }

        public bool IncludeBinary { get; set; }

        /// <summary>
        /// Set from an "8:C" line; text that is not a number gives 0.
        /// </summary>
        public Int32 LocalBurnCount { get; set; }

        public bool AllowLocalBurns { get; set; }

        public bool AllowChipReformatting { get; set; }

        public bool AllowReading { get; set; }

        public bool Engineer { get; set; }

        public bool ExpandedLibrary { get; set; }

        public string Message { get; set; }

        public bool AllowedProgrammerID { get; set; }

        public string Serial { get; set; }

        /// <summary>
        /// Parsed from Serial with int.Parse, so a non-numeric serial makes FromString throw.
        /// </summary>
        public Int32 UserID { get; set; }

        /// <summary>
        /// Containers appear in the order their "1" lines arrive, with injector containers after
        /// all manifest containers.
        /// </summary>
        public List<CalibrationFileInfoContainer> Containers { get; private set; }

        public LicenseFile()
        {
            Containers = new List<CalibrationFileInfoContainer>();
        }

        /// <summary>
        /// Reading stops at the first empty line or at end of input, so anything after a blank line
        /// is ignored. Fields are split on every colon with empty fields dropped, so no value can
        /// contain a colon. For example, "0::Name" yields only two columns and sets no customer
        /// name.
        /// </summary>
        public static LicenseFile FromString(string s)
        {
            LicenseFile license = new LicenseFile();

            // Holds at most one prefix, the latest "_cal" hex name, replaced on each "2" line in a
            // "_cal" section.
            List<string> strategies = new List<string>();
            // The container that "2" and "3" lines write into; it stays in place when a "stage"
            // folder is seen, which is why stage is tracked separately.
            CalibrationFileInfoContainer container = null;
            
            // hexName, folder and desc carry state from "1" and "2" lines to the "3" lines that
            // follow them, and they persist into the injector pass.
            string hexName = "";
            string folder = "";
            string desc = "";
            string url = "";

            // While true, "3" lines are skipped; it is set by folders starting with "stage" in the
            // main manifest.
            bool stage = false;

            using (StringReader reader = new StringReader(s))
            {
                for (string line = reader.ReadLine(); string.IsNullOrEmpty(line) == false; line = reader.ReadLine())
                {
                    // Trimming after the split lets "3 : a.hex : 350" match as "3", "a.hex",
                    // "350".
                    string[] columns = line.Split(new string[] { ":" }, StringSplitOptions.RemoveEmptyEntries);

                    for (int i = 0; i < columns.Length; i++)
                    {
                        columns[i] = columns[i].Trim();
                    }

                    if (columns.Length >= 2)
                    {
                        switch (columns[0])
                        {
                            // The customer name is the third non-empty field, so a line such as
                            // "0:x:Name" is needed.
                            case "0":
                                {
                                    if (columns.Length > 2)
                                    {
                                        license.CustomerName = columns[2];
                                    }
                                }
                                break;

                            case "1":
                                {
                                    folder = columns[1];

                                    if (container != null)
                                    {
                                        // Sorts the container being closed before a new section
                                        // starts.
                                        container.Sort();
                                    }

                                    // Folders starting with "_cal" become standard containers;
                                    // other non-stage folders become custom containers.
                                    if (folder.StartsWith("_cal"))
                                    {
                                        container = new CalibrationFileInfoContainer();

                                        container.WebFolder = folder;
                                        container.Description = "Standard Calibrations";

                                        license.Containers.Add(container);

                                        container.ExpandedOnly = false;
                                        stage = false;
                                    }
                                    else if (folder.StartsWith("stage"))
                                    {
                                        stage = true;
                                    }
                                    else
                                    {
                                        // A custom folder gets its container now; its web folder
                                        // is prefixed with "_userfiles/" when the "2" line
                                        // arrives.
                                        container = new CalibrationFileInfoContainer();

                                        container.WebFolder = folder;
                                        container.Description = "Custom Calibrations";

                                        license.Containers.Add(container);

                                        container.ExpandedOnly = false;
                                        stage = false;
                                    }
                                }
                                break;

                            // A "2" line resets desc, so the label from an earlier hex group never
                            // leaks into later files.
                            case "2":
                                {
                                    hexName = columns[1];
                                    desc = "";

                                    if (folder.StartsWith("_cal"))
                                    {
                                        // Keeps strategies at exactly one element, so each "_cal"
                                        // hex group matches only its own prefix.
                                        if (strategies.Count == 0)
                                        {
                                            strategies.Add(columns[1]);
                                        }
                                        else
                                        {
                                            strategies[0] = columns[1];
                                        }

                                        container.WebFolder = folder;
                                        container.ExpandedOnly = false;
                                        // Adds every standard file whose name starts with this hex
                                        // name; "3" lines for the group are still added as well.
                                        container.AddRange(GetStrategyCalibrationInfo(strategies));
                                        stage = false;
                                    }
                                    else
                                    {
                                        if (folder.StartsWith("stage"))
                                        {
                                            stage = true;
                                        }
                                        else
                                        {
                                            // Overwrites WebFolder on every "2" line, so it would
                                            // gain a second prefix if a section had two "2" lines.
                                            container.WebFolder = "_userfiles/" + folder;
                                            container.ExpandedOnly = false;

                                            // An optional third field labels the container and is
                                            // appended to each file description, giving for
                                            // example "Desc - Label".
                                            if (columns.Length >= 3)
                                            {
                                                container.Description = string.Format(" Custom Calibrations: {0} ", columns[2]);
                                                desc = string.Format(" - {0}", columns[2]);
                                            }
                                            else
                                            {
                                                container.Description = " Custom Calibrations: ";
                                                desc = "";
                                            }

                                            stage = false;
                                        }
                                    }
                                }                                
                                break;

                            case "3":
                                {
                                    // Files are added only after a hex name has been set, with an
                                    // open container, outside a stage section.
                                    if (string.IsNullOrEmpty(hexName) == false && 
                                        container != null && stage == false)
                                    {
                                        CalibrationInfo calInfo = new CalibrationInfo();

                                        calInfo.Source = CalibrationSource.Web;
                                        calInfo.HexName = hexName;
                                        calInfo.FileName = columns[1];
										
										// Pull the HP value from the manifest file when present

                                        if (columns.Length > 2)
                                        {
                                            // A non-numeric HP column gives 0 because TryParse
                                            // writes 0 on failure.
                                            int hp = 0; int.TryParse(columns[2], out hp);
                                            calInfo.HP = (Int32)hp;
                                        }
                                        else
                                        {
											// Without an HP column the value comes from the file
											// name, or 0 when none can be parsed.
											calInfo.HP = CalibrationFileNameParser.GetHP(calInfo.FileName) ?? 0;
                                        }

                                        if (columns.Length > 3)
                                        {
                                            // For example, "3:a.hex:350:Stage One" after
                                            // "2:X:Track" gives HP 350 and the description "Stage
                                            // One - Track".
                                            calInfo.Description = columns[3] + desc;
                                        }
                                        else
                                        {
                                            calInfo.Description = CalibrationFileNameParser.GetDescription(calInfo.FileName) + desc;
                                        }

                                        // The path points at the folder, not the file; the file
                                        // name is kept separately in FileName.
                                        calInfo.Path = string.Format("http://vendor.example/hydra/downloads/{0}", container.WebFolder);

                                        container.Add(calInfo);
                                    }
                                }
                                break;

                            case "8":
                                {
                                    // Flag keys are case-insensitive; boolean flags are true only
                                    // for the exact text "1", and unknown keys are ignored.
                                    switch (columns[1].ToUpper())
                                    {
                                        case "B":

                                            if (columns.Length > 2)
                                            {
                                                // The same pattern repeats for each flag: a missing
                                                // value leaves the property unchanged, and any value
                                                // other than "1" sets it false.
                                                license.IncludeBinary = (columns[2] == "1" ? true : false);
                                            }
                                            break;

                                        case "C":

                                            if (columns.Length > 2)
                                            {
                                                int localBurnCount = 0; 
												int.TryParse(columns[2], out localBurnCount);
                                                license.LocalBurnCount = (Int32)localBurnCount;
                                            }
                                            break;

                                        case "E":

                                            if (columns.Length > 2)
                                            {
                                                license.Engineer = (columns[2] == "1" ? true : false);
                                            }
                                            break;

                                        case "F":

                                            if (columns.Length > 2)
                                            {
                                                license.AllowChipReformatting = (columns[2] == "1" ? true : false);
                                            }
                                            break;

                                        case "L":

                                            if (columns.Length > 2)
                                            {
                                                license.AllowLocalBurns = (columns[2] == "1" ? true : false);
                                            }
                                            break;

                                        case "M":

                                            if (columns.Length > 2)
                                            {
                                                license.Message = columns[2];
                                            }
                                            break;

                                        case "P":

                                            if (columns.Length > 2)
                                            {
                                                license.AllowedProgrammerID = (columns[2] == "1" ? true : false);
                                            }
                                            break;

                                        case "R":

                                            if (columns.Length > 2)
                                            {
                                                license.AllowReading = (columns[2] == "1" ? true : false);
                                            }
                                            break;

                                        case "S":

                                            if (columns.Length > 2)
                                            {
                                                license.Serial = columns[2];
                                                // Serial keeps the text as given; UserID needs it to
                                                // parse as an Int32 or the whole parse fails.
                                                license.UserID = int.Parse(license.Serial);
                                            }
                                            break;

                                        case "X":

                                            if (columns.Length > 2)
                                            {
                                                license.ExpandedLibrary = (columns[2] == "1" ? true : false);
                                            }
                                            break;
                                    }
                                }
                                break;
                        }
                    }
                }
            }

            // The second pass runs only when an "8:X:1" line was read; a download failure
            // propagates out of FromString.
            if (license.ExpandedLibrary == true)
            {
                url = string.Format("http://vendor.example/hydra/downloads/{0}", @"_injectorfiles/injectorfiles.txt");

                // s is reused to hold each downloaded text, since the manifest is no longer
                // needed.
                s = WebServer.DownloadString(WebServer.GetURL(url));

                using (StringReader injectorReader = new StringReader(s))
                {
                    // One strategy name per line, ending at the first empty line; each name
                    // selects a list file of the same name.
                    string injectStrategy = injectorReader.ReadLine();

                    while (String.IsNullOrEmpty(injectStrategy) == false)
                    {
                        injectStrategy = injectStrategy.Trim();

                        url = string.Format(@"_injectorfiles/{0}.lst", injectStrategy);
                        url = string.Format("http://vendor.example/hydra/downloads/{0}", url);

                        s = WebServer.DownloadString(WebServer.GetURL(url));

                        // The list files use the same line grammar but only keys "1", "2" and "3";
                        // there is no stage flag here.
                        using (StringReader reader = new StringReader(s))
                        {
                            for (string line = reader.ReadLine(); string.IsNullOrEmpty(line) == false; line = reader.ReadLine())
                            {
                                string[] columns = line.Split(new string[] { ":" }, StringSplitOptions.RemoveEmptyEntries);

                                for (int i = 0; i < columns.Length; i++)
                                {
                                    columns[i] = columns[i].Trim();
                                }

                                if (columns.Length >= 2)
                                {
                                    switch (columns[0])
                                    {
                                        // Only folders starting with "stage" open injector
                                        // containers here; any other folder leaves the previous
                                        // container open, so its "3" lines go there.
                                        case "1":
                                            {
                                                folder = columns[1];

                                                // Injector File Cat Label

                                                if (container != null)
                                                {
                                                    container.Sort();
                                                }

                                                if (folder.StartsWith("stage"))
                                                {
                                                    container = new CalibrationFileInfoContainer();

                                                    container.WebFolder = folder;
                                                    container.Description = "Injector Calibrations";

                                                    license.Containers.Add(container);

                                                    container.ExpandedOnly = true;
                                                }
                                            }
                                            break;
                                        case "2":
                                            {
                                                hexName = columns[1];
                                                desc = "";

                                                // Injector files for a single stage

                                                if (folder.StartsWith("stage"))
                                                {
                                                    // The injector web folder is replaced, not appended
                                                    // to, so a repeated "2" line keeps the same value.
                                                    container.WebFolder = @"_injectorfiles/" + folder;
                                                    container.ExpandedOnly = true;

                                                    if (columns.Length >= 3)
                                                    {
                                                        container.Description = string.Format(" Injector Calibrations: {0} ", columns[2]);
                                                        desc = string.Format(" - {0}", columns[2]);
                                                    }
                                                    else
                                                    {
                                                        container.Description = " Injector Calibrations: ";
                                                        desc = "";
                                                    }
                                                }
                                            }
                                            break;

                                        case "3":
                                            {
                                                // There is no stage check in this pass, so files go
                                                // into whatever container is current.
                                                if (string.IsNullOrEmpty(hexName) == false && container != null)
                                                {
                                                    CalibrationInfo calInfo = new CalibrationInfo();

                                                    calInfo.Source = CalibrationSource.Web;
                                                    calInfo.HexName = hexName;
                                                    calInfo.FileName = columns[1];

                                                    if (columns.Length > 2)
                                                    {
                                                        int hp = 0; int.TryParse(columns[2], out hp);
                                                        calInfo.HP = (Int32)hp;
                                                    }
                                                    else
                                                    {
                                                        int? hp = CalibrationFileNameParser.GetHP(calInfo.FileName);
                                                        calInfo.HP = hp ?? 0;
                                                    }

                                                    if (columns.Length > 3)
                                                    {
                                                        calInfo.Description = columns[3] + desc;
                                                    }
                                                    else
                                                    {
                                                        calInfo.Description = CalibrationFileNameParser.GetDescription(calInfo.FileName) + desc;
                                                    }

                                                    // Same folder-only path as the main pass, under the
                                                    // injector folder set by the "2" line.
                                                    calInfo.Path = string.Format("http://vendor.example/hydra/downloads/{0}", container.WebFolder);

                                                    container.Add(calInfo);
                                                }
                                            }
                                            break;
                                    }
                                }
                            }
                        }

                        // Advances to the next strategy; the loop ends at an empty line or at end
                        // of the index.
                        injectStrategy = injectorReader.ReadLine();
                    }
                }
            }

            return license;
        }

        /// <summary>
        /// Returns one entry per standard file name that starts with any given prefix, in the order
        /// GetStandardFileNames returns them.
        /// </summary>
        internal static CalibrationInfo[] GetStrategyCalibrationInfo(List<string> strategies)
        {
            List<CalibrationInfo> infos = new List<CalibrationInfo>();

            List<string> filenames = Calibrations.GetStandardFileNames();
            
            foreach (string filename in filenames)
            {
                // A prefix match is plain StartsWith, so for example prefix "AB" also matches
                // "ABC1.hex".
                if (strategies.Any(s => filename.StartsWith(s)) == true)
                {
                    CalibrationInfo info = new CalibrationInfo();
                    
                    info.Source			= CalibrationSource.Web;
					info.HexName		= CalibrationFileNameParser.GetHexName(filename);
                    info.FileName		= filename;
					info.HP				= CalibrationFileNameParser.GetHP(filename) ?? 0;
                    info.Description	= CalibrationFileNameParser.GetDescription(filename);					
                    // Standard entries always point at the fixed "_cal256k" folder, whatever
                    // folder the manifest named.
                    info.Path			= string.Format("http://vendor.example/hydra/downloads/{0}", @"_cal256k");

                    infos.Add(info);
                }
            }

            return infos.ToArray();
        }
    }
}
