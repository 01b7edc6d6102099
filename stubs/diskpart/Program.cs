// Stands in for Windows' diskpart.exe as RAIDStatusParser drives it: commands are read from
// standard input, one a line; "list volume" (also "lis vol" and the like) prints diskpart's volume
// table, "exit" or the end of input ends the program. Every reply ends with an empty line and the
// prompt "DISKPART> " and is flushed at once. Lines end in CR LF as on Windows.
//
// The volumes come from the file named by HWMON_VOLUMES, read again at every "list volume":
//   one volume a line, numbered 0, 1, 2 ... in file order; blank lines and lines starting
//   with '#' are skipped; fields separated by '|' and trimmed, trailing ones may be left out:
//     letter | label | file system | type | size | status | info
//   e.g.  C |          | NTFS | Partition | 465 GB | Healthy | System
//         D |          |      | DVD-ROM   |    0 B | No Media |
//         E | Mirror1  | NTFS | Mirror    | 931 GB | Rebuild  |
//   Fields wider than their column are cut, as diskpart does (Label 11, Fs 5, Type 10, Size 7,
//   Status 9, Info 8 characters); the Type column starts at character 39 of each row.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace DiskPartStandIn
{
    internal static class Program
    {
        private const string NL = "\r\n";
        private const string Prompt = "DISKPART> ";

        private static int Main()
        {
            TextWriter output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false));
            List<string> rows;
            string error = ReadVolumes(out rows);
            if (error != null)
            {
                Console.Error.WriteLine("diskpart: " + error);
                return 1;
            }

            output.Write(NL + "DiskPart stand-in (volumes from HWMON_VOLUMES)" + NL + NL +
                         "On computer: " + Environment.MachineName + NL + NL + Prompt);
            output.Flush();

            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                string[] words = line.Trim().ToLowerInvariant().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                {
                    output.Write(NL + Prompt);
                }
                else if (words[0] == "exit")
                {
                    output.Write(NL + "Leaving DiskPart..." + NL);
                    output.Flush();
                    return 0;
                }
                else if (words.Length == 2 && IsAbbrev(words[0], "list") && IsAbbrev(words[1], "volume"))
                {
                    error = ReadVolumes(out rows);
                    if (error != null)
                    {
                        Console.Error.WriteLine("diskpart: " + error);
                        output.Flush();
                        return 1;
                    }
                    // An empty list still gets the header, which RAIDStatusParser waits for.
                    StringBuilder reply = new StringBuilder(NL);
                    reply.Append("  Volume ###  Ltr  Label        Fs     Type        Size     Status     Info" + NL);
                    reply.Append("  ----------  ---  -----------  -----  ----------  -------  ---------  --------" + NL);
                    foreach (string row in rows)
                    {
                        reply.Append(row + NL);
                    }
                    output.Write(reply.ToString() + NL + Prompt);
                }
                else
                {
                    output.Write(NL + "The stand-in knows only LIST VOLUME and EXIT." + NL + NL + Prompt);
                }
                output.Flush();
            }
            return 0;
        }

        // diskpart accepts a keyword shortened to three letters or more.
        private static bool IsAbbrev(string word, string keyword)
        {
            return word.Length >= 3 && keyword.StartsWith(word, StringComparison.Ordinal);
        }

        private static string ReadVolumes(out List<string> rows)
        {
            rows = new List<string>();
            string path = Environment.GetEnvironmentVariable("HWMON_VOLUMES");
            if (string.IsNullOrEmpty(path))
            {
                return "HWMON_VOLUMES does not name a volume list file";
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

            foreach (string raw in lines)
            {
                string text = raw.Trim();
                if (text.Length == 0 || text.StartsWith("#", StringComparison.Ordinal))
                {
                    continue;
                }
                string[] f = new string[7];
                string[] given = text.Split('|');
                for (int i = 0; i < f.Length; i++)
                {
                    f[i] = i < given.Length ? given[i].Trim() : string.Empty;
                }
                rows.Add(string.Format("  Volume {0,-3}  {1,-3}  {2,-11}  {3,-5}  {4,-10}  {5,7}  {6,-9}  {7,-8}",
                    rows.Count, Cut(f[0].Length > 0 ? " " + f[0] : "", 3), Cut(f[1], 11), Cut(f[2], 5),
                    Cut(f[3], 10), Cut(f[4], 7), Cut(f[5], 9), Cut(f[6], 8)));
            }
            return null;
        }

        private static string Cut(string s, int width)
        {
            return s.Length > width ? s.Substring(0, width) : s;
        }
    }
}
