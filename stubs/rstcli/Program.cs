// Stands in for Intel's RST command line tool (rstcli.exe) for the information queries
// RAIDStatusParser makes:
//   -I -v --comma      every volume, one "Name: .., Raid Level: .., Size: .., State: .., System: .."
//                      line each, then "--DISKS IN VOLUME: <name> --" and one line per disk
//   -I -v "<volume>"   one volume, one "Key:   value" line per field, then its disks
//   -I -d "<disk id>"  one disk
//   -I -a              every array with "--VOLUMES IN ARRAY: <name> --" and "--DISKS IN ARRAY: .."
// (-I/--information, -v/--volume, -d/--disk, -a/--all). Key lines start at column 0 with the
// colon right after the key, since the parser splits on ':' and compares the untrimmed keys.
// Lines end in CR LF as on Windows. An unknown volume or disk prints an error and exits with 3.
//
// The RAID description comes from the file named by HWMON_RAID: one record a line, blank lines
// and lines starting with '#' skipped, fields separated by '|' and trimmed:
//   array  | <name> [| <free size>]
//   volume | <name> | <raid level> | <size> | <state> [| <system: Yes or No>]
//   disk   | <id> | <serial number> | <size> | <state> [| <model>]
// Volumes and disks belong to the array above them. As with Intel's arrays, every volume of an
// array spans all of the array's disks. States as the tool prints them: volumes Normal,
// Degraded, Rebuilding, Failed ...; disks Normal, Degraded, Missing, Failed ...
// A free size other than "0 GB" adds an "--AVAILABLE VOLUME SPACE--" section after the array's
// last volume in the -v listings.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace RstCliStandIn
{
    internal sealed class Disk
    {
        public string Id, Serial, Size, State, Model;
    }

    internal sealed class Volume
    {
        public string Name, Level, Size, State, System;
        public RaidArray Array;
    }

    internal sealed class RaidArray
    {
        public string Name, FreeSize;
        public readonly List<Volume> Volumes = new List<Volume>();
        public readonly List<Disk> Disks = new List<Disk>();
    }

    internal static class Program
    {
        private static readonly StringBuilder Out = new StringBuilder();

        private static void Line(string text)
        {
            Out.Append(text).Append("\r\n");
        }

        private static void Field(string key, string value)
        {
            Line((key + ":").PadRight(20) + value);
        }

        private static int Main(string[] args)
        {
            bool info = false, comma = false, all = false, volume = false, disk = false;
            string name = null;
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                if (a == "-I" || a == "--information") info = true;
                else if (a == "--comma") comma = true;
                else if (a == "-a" || a == "--all") all = true;
                else if (a == "-v" || a == "--volume" || a == "-d" || a == "--disk")
                {
                    if (a.StartsWith("-v") || a == "--volume") volume = true; else disk = true;
                    if (i + 1 < args.Length && !args[i + 1].StartsWith("-"))
                    {
                        name = args[++i];
                    }
                }
                else return Usage("unknown argument " + a);
            }
            if (!info || (all ? 1 : 0) + (volume ? 1 : 0) + (disk ? 1 : 0) != 1 || (disk && name == null))
            {
                return Usage("expected -I with one of -v [<volume>], -d <disk id>, -a");
            }

            List<RaidArray> arrays;
            string error = Load(out arrays);
            if (error != null)
            {
                Console.Error.WriteLine("rstcli: " + error);
                return 2;
            }

            int rc = 0;
            if (all) PrintArrays(arrays);
            else if (volume) rc = PrintVolumes(arrays, name, comma);
            else rc = PrintDisk(arrays, name, comma);

            using (Stream stdout = Console.OpenStandardOutput())
            {
                byte[] bytes = new UTF8Encoding(false).GetBytes(Out.ToString());
                stdout.Write(bytes, 0, bytes.Length);
                stdout.Flush();
            }
            return rc;
        }

        private static int Usage(string why)
        {
            Console.Error.WriteLine("rstcli: " + why);
            Console.Error.WriteLine("usage: rstcli -I -v [--comma] [\"<volume>\"] | -I -d \"<disk id>\" | -I -a");
            return 1;
        }

        private static void PrintArrays(List<RaidArray> arrays)
        {
            foreach (RaidArray a in arrays)
            {
                Line("--ARRAY INFORMATION--");
                Line("");
                Field("Name", a.Name);
                Field("Free Size", a.FreeSize);
                Field("Num Disks", a.Disks.Count.ToString());
                Field("Num Volumes", a.Volumes.Count.ToString());
                Line("");
                Line("--VOLUMES IN ARRAY: " + a.Name + " --");
                Line("");
                foreach (Volume v in a.Volumes)
                {
                    VolumeFields(v);
                    Line("");
                }
                Line("--DISKS IN ARRAY: " + a.Name + " --");
                Line("");
                foreach (Disk d in a.Disks)
                {
                    DiskFields(d, false);
                    Line("");
                }
            }
        }

        private static int PrintVolumes(List<RaidArray> arrays, string name, bool comma)
        {
            bool found = false;
            foreach (RaidArray a in arrays)
            {
                foreach (Volume v in a.Volumes)
                {
                    if (name != null && !string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    found = true;
                    Line("--VOLUME INFORMATION--");
                    if (comma)
                    {
                        Line(string.Format("Name: {0}, Raid Level: {1}, Size: {2}, State: {3}, System: {4}",
                            v.Name, v.Level, v.Size, v.State, v.System));
                        List<string> serials = new List<string>();
                        foreach (Disk d in a.Disks)
                        {
                            serials.Add("SN#" + d.Serial);
                        }
                        Line("Disks: " + string.Join(", ", serials.ToArray()));
                    }
                    else
                    {
                        Line("");
                        VolumeFields(v);
                        Field("Num Disks", a.Disks.Count.ToString());
                    }
                    Line("");
                    Line("--DISKS IN VOLUME: " + v.Name + " --");
                    if (!comma) Line("");
                    foreach (Disk d in a.Disks)
                    {
                        DiskFields(d, comma);
                        if (!comma) Line("");
                    }
                    if (name == null && v == a.Volumes[a.Volumes.Count - 1] && !IsZero(a.FreeSize))
                    {
                        Line("--AVAILABLE VOLUME SPACE--");
                        Line("State: Healthy");
                        Line("Size: " + a.FreeSize);
                    }
                }
            }
            if (name != null && !found)
            {
                Line("ERROR: Volume \"" + name + "\" not found.");
                return 3;
            }
            return 0;
        }

        private static int PrintDisk(List<RaidArray> arrays, string id, bool comma)
        {
            foreach (RaidArray a in arrays)
            {
                foreach (Disk d in a.Disks)
                {
                    if (d.Id == id)
                    {
                        Line("--DISK INFORMATION--");
                        if (!comma) Line("");
                        DiskFields(d, comma);
                        return 0;
                    }
                }
            }
            Line("ERROR: Disk \"" + id + "\" not found.");
            return 3;
        }

        private static void VolumeFields(Volume v)
        {
            Field("Name", v.Name);
            Field("Raid Level", v.Level);
            Field("Size", v.Size);
            Field("State", v.State);
            Field("System", v.System);
        }

        private static void DiskFields(Disk d, bool comma)
        {
            string[,] f =
            {
                { "ID", d.Id }, { "Disk Type", "SATA Disk" }, { "State", d.State }, { "Size", d.Size },
                { "Usage", "Array member" }, { "Serial Number", d.Serial }, { "Model", d.Model },
            };
            List<string> parts = new List<string>();
            for (int i = 0; i < f.GetLength(0); i++)
            {
                if (comma) parts.Add(f[i, 0] + ": " + f[i, 1]);
                else Field(f[i, 0], f[i, 1]);
            }
            if (comma) Line(string.Join(", ", parts.ToArray()));
        }

        private static bool IsZero(string size)
        {
            return size.Trim().StartsWith("0 ", StringComparison.Ordinal) || size.Trim() == "0";
        }

        private static string Load(out List<RaidArray> arrays)
        {
            arrays = new List<RaidArray>();
            string path = Environment.GetEnvironmentVariable("HWMON_RAID");
            if (string.IsNullOrEmpty(path))
            {
                return "HWMON_RAID does not name a RAID description file";
            }
            string[] lines;
            try
            {
                lines = File.ReadAllLines(path);
            }
            catch (Exception e)
            {
                return "cannot read " + path + ": " + e.Message;
            }

            for (int n = 0; n < lines.Length; n++)
            {
                string text = lines[n].Trim();
                if (text.Length == 0 || text.StartsWith("#", StringComparison.Ordinal))
                {
                    continue;
                }
                string[] f = text.Split('|');
                for (int i = 0; i < f.Length; i++)
                {
                    f[i] = f[i].Trim();
                }
                string where = path + ":" + (n + 1) + ": ";
                RaidArray current = arrays.Count > 0 ? arrays[arrays.Count - 1] : null;
                switch (f[0].ToLowerInvariant())
                {
                    case "array":
                        if (f.Length < 2 || f[1].Length == 0) return where + "array needs a name";
                        arrays.Add(new RaidArray { Name = f[1], FreeSize = Opt(f, 2, "0 GB") });
                        break;
                    case "volume":
                        if (current == null) return where + "volume before any array";
                        if (f.Length < 5 || Array.IndexOf(f, "", 1, 4) >= 0) return where + "volume needs name, raid level, size and state";
                        current.Volumes.Add(new Volume { Name = f[1], Level = f[2], Size = f[3], State = f[4], System = Opt(f, 5, "No"), Array = current });
                        break;
                    case "disk":
                        if (current == null) return where + "disk before any array";
                        if (f.Length < 5 || Array.IndexOf(f, "", 1, 4) >= 0) return where + "disk needs id, serial number, size and state";
                        current.Disks.Add(new Disk { Id = f[1], Serial = f[2], Size = f[3], State = f[4], Model = Opt(f, 5, "N/A") });
                        break;
                    default:
                        return where + "expected array, volume or disk";
                }
            }
            return null;
        }

        private static string Opt(string[] f, int i, string fallback)
        {
            return i < f.Length && f[i].Length > 0 ? f[i] : fallback;
        }
    }
}
