/*
 * Reads RAID information on Windows in three ways: by running the rstcli.exe command-line tool, by
 * talking to a diskpart process, and by querying WMI. The rstcli methods each start a fresh
 * process, read all of its standard output, cut the text into per-volume or per-array blocks at
 * section headers, and map words such as Normal, Degraded, Rebuilding or Missing to integer codes.
 * The diskpart path works differently: the constructor starts one long-running diskpart process
 * held in a static field, and GetSWRaidInfo writes "list volume" to it and reads the reply line by
 * line, so an instance must be constructed before GetSWRaidInfo is called. Results are either
 * returned as enum values or appended to caller-supplied lists passed by ref, which must not be
 * null.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;

namespace RAIDStatusLib
{
    public class RAIDStatusParser
    {

        /// <summary>
        /// Static, so every instance shares this single diskpart process. Each constructor call
        /// configures and starts it, and GetSWRaidInfo talks to it only through its redirected
        /// standard input and output.
        /// </summary>
        public static Process _process = new Process();


        /// <summary>
        /// RaidDisk的状态
        /// </summary>
        public enum Disk_Status
        {
            /// <summary>
            /// These numeric values are the same ints that GetTotalIntelRaidStatusByIntelCli stores
            /// in RaidDiskStatus.diskStatus.
            /// </summary>
            DS_Unknown = -1,
            DS_Degraded = 0,
            DS_Normal = 1,
            DS_Missing = 2
        }

        /// <summary>
        /// RaidVolume的状态
        /// </summary>
        public enum Raid_Status
        {
            /// <summary>
            /// These numeric values are the same ints stored in IntelRaidStatus.raidStatus.
            /// GetIntelFakeRaidInfo also emits 3 for GeneralMigration, which has no member here.
            /// </summary>
            RS_Unknown = -1,
            RS_Degraded = 0,
            RS_Normal = 1,
            RS_Rebuilding = 2
        }


        /// <summary>
        /// RaidDisk的状态
        /// </summary>
        public struct RaidDiskStatus
        {
            public string diskID;
            /// <summary>
            /// Holds a Disk_Status value as a plain int, with -1 when no known state word was
            /// found.
            /// </summary>
            public int diskStatus;
        }

        /// <summary>
        /// RaidVolume及RaidDisk的状态
        /// </summary>
        public struct IntelRaidStatus
        {
            public string volumeName;
            /// <summary>
            /// Holds a Raid_Status value as a plain int, with -1 when no known state word was
            /// found.
            /// </summary>
            public int raidStatus;
            public List<RaidDiskStatus> raidDisk;
        }

        /// <summary>
        /// RaidDisk的结构，含DiskID和序列号
        /// </summary>
        public struct RaidDisk
        {
            public string diskID;
            public string serialNumber;
        }

        /// <summary>
        /// RaidArray的结构，含ArrayName、RaidDisk结构的list、volumeName、raidMode、diskSize
        /// </summary>
        public struct RaidStruct
        {
            public string arrayName;
            /// <summary>
            /// Stays -1 when no "Raid Level" key is seen inside a volume section. Int32.TryParse
            /// writes 0 when the value text is not a number.
            /// </summary>
            public int raidMode;
            public string volumeName;
            /// <summary>
            /// Kept as the raw text after "Size", so units stay in the string.
            /// </summary>
            public string diskSize;              //硬盘大小
            /// <summary>
            /// Gets one entry per disk whose "Serial Number" key was reached.
            /// </summary>
            public List<RaidDisk> raidDisk;
        }




        /// <summary>
        /// @brief
        ///    启动diskpart进程，供查询软件模拟RAID信息使用
        /// @return
        ///       空
        /// </summary>
        public RAIDStatusParser()
        {
            // diskpart started with no arguments keeps running and waits for commands on standard
            // input, which is why the process is left open here.
            _process.StartInfo.FileName = "diskpart.exe";
            _process.StartInfo.UseShellExecute = false;
            _process.StartInfo.CreateNoWindow = true;
            // Both streams are redirected so that GetSWRaidInfo can write commands and read the
            // replies. The process is never waited on or closed in this class.
            _process.StartInfo.RedirectStandardInput = true;
            _process.StartInfo.RedirectStandardOutput = true;

            _process.Start();

        }



        /// <summary>
        /// @brief
        ///    测试函数，返回固定的Raid级别和状态
        /// @return
        ///       空
        /// </summary>  
        public void TestFunction(ref int raidLevel, ref int raidState)
        {
            // Overwrites the caller's variables with fixed values and runs no query at all.
            raidLevel = 5;
            raidState = 7;
        }


        /// <summary>
        /// 通过执行rstcli.exe命令，查处RaidVolume的状态
        /// </summary>
        /// <param name="volumeName">查询的指定的volume名</param>
        /// <returns>返回指定volume的状态</returns>
        public Raid_Status GetRaidStateByRstCli(string volumeName)
        {
            Raid_Status retResult = Raid_Status.RS_Unknown;    //默认值为unkonw

            string filePath = "rstcli.exe";
            // QuoteArgument wraps the name so that a name containing spaces still reaches rstcli
            // as a single argument.
            string cmd = string.Format("-I -v {0}", QuoteArgument(volumeName));     //查询名为@volumeName的volume

            string rstCliOutPut = RunFile(filePath, cmd);
            string[] spliter = new string[] { "--DISKS IN VOLUME" };
            // Only the text before the first "--DISKS IN VOLUME" marker is inspected, so state
            // words in the per-disk list cannot change the volume result.
            string[] arrayInfo = rstCliOutPut.Trim().Split(spliter, System.StringSplitOptions.RemoveEmptyEntries);
            // Order matters here: if the volume text contains both Normal and Degraded, Normal
            // wins. When none of the three words appear, RS_Unknown is returned.
            if (arrayInfo[0].Contains("Normal"))
            {
                retResult = Raid_Status.RS_Normal;
            }
            else if (arrayInfo[0].Contains("Degraded"))
            {
                retResult = Raid_Status.RS_Degraded;
            }
            else if (arrayInfo[0].Contains("Rebuilding"))
            {
                retResult = Raid_Status.RS_Rebuilding;
            }

            return retResult;
        }


        /// <summary>
        /// 通过执行rstcli.exe命令，查处Raid子盘的状态
        /// </summary>
        /// <param name="diskID">子盘的DiskID</param>
        /// <returns>返回指定disk的状态</returns>
        public Disk_Status GetSubDiskStateByRstCli(string diskID)
        {
            Disk_Status retResult = Disk_Status.DS_Unknown;    //默认值为unkonw

            string filePath = "rstcli.exe";
            string cmd = string.Format("-I -d {0}", QuoteArgument(diskID));     //查询DiskID为@diskID的disk

            string rstCliOutPut = RunFile(filePath, cmd);
            // The whole output is searched, and the first hit in the order Normal, Degraded,
            // Missing decides the result. Text with none of these words gives DS_Unknown.
            if (rstCliOutPut.Contains("Normal"))  //normal
            {
                retResult = Disk_Status.DS_Normal;
            }
            else if (rstCliOutPut.Contains("Degraded"))   //Degraded
            {
                retResult = Disk_Status.DS_Degraded;
            }
            else if (rstCliOutPut.Contains("Missing"))   //Missing
            {
                retResult = Disk_Status.DS_Missing;
            }

            return retResult;
        }

        /// <summary>
        /// 通过执行rstcli.exe命令，查询整个系统中Raid的状态，主要是查询Raid阵列整体状态和Raid阵列中盘的状态
        /// </summary>
        /// <param name="raidDiskStatus">输出整个系统中的Raid阵列的整体状态和个盘的状态</param>
        public void GetTotalIntelRaidStatusByIntelCli(ref List<IntelRaidStatus> raidDiskStatus)
        {
            Console.WriteLine("Start GetTotalRaidDiskStructByRstCli.....");
            string filePath = "rstcli.exe";
            // With --comma, rstcli prints each volume's fields as comma-separated "Key: Value"
            // pairs, as in the sample output shown in GetIntelFakeRaidInfo.
            string cmd = "-I -v --comma";     //获取所有Volume的信息

            string rstCliOutPut = RunFile(filePath, cmd);
            string[] spliter = new string[] { "--VOLUME INFORMATION--" };
            // Trimming before the split drops an empty piece in front of a leading header, so each
            // remaining piece is meant to be one volume.
            string[] arrayInfo = rstCliOutPut.Trim().Split(spliter, System.StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < arrayInfo.Length; i++)
            {
                IntelRaidStatus volume;
                volume.volumeName = string.Empty;
                volume.raidStatus = -1;
                volume.raidDisk = new List<RaidDiskStatus>();
                spliter = new string[] { "--DISKS IN VOLUME:" };
                // Piece [0] holds the volume fields and piece [1] holds that volume's disk list.
                string[] currentVolumeInfo = arrayInfo[i].Trim().Split(spliter, System.StringSplitOptions.RemoveEmptyEntries);
                // The codes written here follow Raid_Status: 1 Normal, 0 Degraded, 2 Rebuilding.
                if (currentVolumeInfo[0].Contains("Normal"))
                {
                    volume.raidStatus = 1;
                }
                else if (currentVolumeInfo[0].Contains("Degraded"))
                {
                    volume.raidStatus = 0;
                }
                else if (currentVolumeInfo[0].Contains("Rebuilding"))
                {
                    volume.raidStatus = 2;
                }
                char[] spliter2 = new char[] { '\n', '\r', ':', ',' };
                // Splitting on newline, colon and comma breaks the text into alternating key and
                // value tokens. For example, "Name: VOLUME1, Raid Level: 0" becomes "Name", "
                // VOLUME1", " Raid Level", " 0", so token 1 is the volume name.
                string[] volumeStatus = currentVolumeInfo[0].Trim().Split(spliter2, System.StringSplitOptions.RemoveEmptyEntries);
                volume.volumeName = volumeStatus[1].Trim();

                spliter = new string[] { "ID" };
                // The disk section is cut at every "ID". Piece 0 is the text before the first ID
                // and is skipped, which is why the loop starts at 1.
                string[] voulme_disk_info = currentVolumeInfo[1].Trim().Split(spliter, System.StringSplitOptions.RemoveEmptyEntries);
                for (int jInd = 1; jInd < voulme_disk_info.Length; jInd++)
                {
                    RaidDiskStatus disk;
                    disk.diskID = string.Empty;
                    disk.diskStatus = -1;

                    // The codes written here follow Disk_Status: 1 Normal, 0 Degraded, 2 Missing.
                    if (voulme_disk_info[jInd].Contains("Normal"))
                    {
                        disk.diskStatus = 1;
                    }
                    else if (voulme_disk_info[jInd].Contains("Degraded"))
                    {
                        disk.diskStatus = 0;
                    }
                    else if (voulme_disk_info[jInd].Contains("Missing"))
                    {
                        disk.diskStatus = 2;
                    }
                    char[] spliter3 = new char[] { '\n', '\r', ':', ',' };
                    string[] voulme_disk = voulme_disk_info[jInd].Trim().Split(spliter3, System.StringSplitOptions.RemoveEmptyEntries);
                    // After the same separator split, token 0 is the text that directly followed
                    // "ID", which is taken as the disk ID.
                    disk.diskID = voulme_disk[0].Trim();
                    volume.raidDisk.Add(disk);
                }
                // Entries are appended, so anything already in the caller's list is kept.
                raidDiskStatus.Add(volume);  //整体Raid阵列的状态以及阵列中个盘的状态
            }
        }

        /// <summary>
        /// 通过执行rstcli.exe命令，查询整个系统中Raid的结构,主要是查询Raid阵列名称（ArrayName）、VolumeName、DiskSize、RaidMode以及各个盘的ID和序列号信息
        /// </summary>
        /// <param name="raidStructList">输出整个系统中Raid的结构，Raid阵列名（ArrayName）、VolumeName、DiskSize、RaidMode以及各个盘的ID和序列号</param>
        public void GetIntelRaidStructInfoByRstCli(ref List<RaidStruct> raidStructList)
        {
            string filePath = "rstcli.exe";
            string cmd = "-I -a";     //获取所有阵列的RAID Structure

            string rstCliOutPut = RunFile(filePath, cmd);
            string[] spliter = new string[] { "--ARRAY INFORMATION--" };
            // Each piece after splitting on the array header describes one array, together with
            // its volumes and disks.
            string[] arrayInfo = rstCliOutPut.Trim().Split(spliter, System.StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < arrayInfo.Length; i++)
            {
                RaidStruct rStruct;
                rStruct.arrayName = string.Empty;
                rStruct.raidMode = -1;
                rStruct.volumeName = string.Empty;
                rStruct.diskSize = string.Empty;
                rStruct.raidDisk = new List<RaidDisk>();
                // Unlike the volume parser, commas are not separators here. Each "Key: Value" line
                // gives a key token followed by a value token, and keys are matched with exact,
                // case-sensitive string.Compare.
                char[] spliter2 = new char[] { '\n', '\r', ':' };
                string[] arrayBlock = arrayInfo[i].Trim().Split(spliter2, System.StringSplitOptions.RemoveEmptyEntries);
                // These two flags form a small section state machine. Before any marker, "Name" is
                // the array name. After "--VOLUMES IN ARRAY", Name, Raid Level and Size belong to
                // the volume. After "--DISKS IN ARRAY", ID and Serial Number belong to disks.
                bool findVolume = false;
                bool findDisk = false;
                // One RaidDisk variable is reused for every disk. Because it is a struct, each Add
                // stores a copy, so earlier entries keep their own ID and serial number.
                RaidDisk disk;
                disk.diskID = string.Empty;
                disk.serialNumber = string.Empty;
                for (int j = 0; j < arrayBlock.Length; j++)
                {
                    if (string.Compare(arrayBlock[j], "Name") == 0 && (!findVolume) && (!findDisk))
                    {
                        rStruct.arrayName = arrayBlock[j + 1].Trim();
                    }
                    if (string.Compare(arrayBlock[j], "--VOLUMES IN ARRAY") == 0)
                    {
                        findVolume = true;
                        findDisk = false;
                    }
                    // If an array holds several volumes, each later Name overwrites the earlier
                    // one, so the last volume's name, level and size are what remain.
                    if (string.Compare(arrayBlock[j], "Name") == 0)
                    {
                        if (findVolume)
                        {
                            rStruct.volumeName = arrayBlock[j + 1].Trim();
                        }
                    }
                    if (string.Compare(arrayBlock[j], "Raid Level") == 0)
                    {
                        if (findVolume)
                        {
                            Int32.TryParse(arrayBlock[j + 1].Trim(), out rStruct.raidMode);
                        }
                    }
                    if (string.Compare(arrayBlock[j], "Size") == 0)
                    {
                        if (findVolume)
                        {
                            rStruct.diskSize = arrayBlock[j + 1].Trim();
                        }
                    }
                    if (string.Compare(arrayBlock[j], "--DISKS IN ARRAY") == 0)
                    {
                        findVolume = false;
                        findDisk = true;
                    }
                    if (string.Compare(arrayBlock[j], "ID") == 0)
                    {
                        if (findDisk)
                        {
                            disk.diskID = arrayBlock[j + 1].Trim();
                        }
                    }
                    // A disk is added only when its Serial Number appears. Its ID must come
                    // earlier in the same disk section, otherwise the ID left over from the
                    // previous disk is paired with this serial number.
                    if (string.Compare(arrayBlock[j], "Serial Number") == 0)
                    {
                        if (findDisk)
                        {
                            disk.serialNumber = arrayBlock[j + 1].Trim();
                            rStruct.raidDisk.Add(disk);
                        }
                    }
                }
                raidStructList.Add(rStruct);
            }
        }

        /// <summary>
        /// 执行指定的程序并返回其标准输出
        /// </summary>
        /// <param name="filePath">要执行的程序</param>
        /// <param name="cmd">命令行参数</param>
        /// <returns>程序的标准输出</returns>
        private string RunFile(string filePath, string cmd)
        {
            string strOutput = string.Empty;
            Process pProcess = new Process();
            pProcess.StartInfo.UseShellExecute = false;
            pProcess.StartInfo.RedirectStandardOutput = true;
            pProcess.StartInfo.RedirectStandardInput = true;
            pProcess.StartInfo.CreateNoWindow = true;
            pProcess.StartInfo.FileName = filePath;
            pProcess.StartInfo.Arguments = cmd;

            pProcess.Start();
            // All output is read before WaitForExit, so the child cannot block on a full output
            // pipe while this method waits for it to exit. Standard error is not captured.
            strOutput = pProcess.StandardOutput.ReadToEnd();

            pProcess.WaitForExit();
            pProcess.Close();
            return strOutput;
        }

        /// <summary>
        /// 将值作为单个命令行参数加上引号
        /// </summary>
        /// <param name="value">参数值</param>
        /// <returns>加上引号后的参数</returns>
        private static string QuoteArgument(string value)
        {
            // Double quotes are removed rather than escaped, and null becomes an empty argument,
            // "" in quotes.
            string text = (value ?? string.Empty).Replace("\"", string.Empty);
            // Trailing backslashes are doubled so that the closing quote is not read as escaped
            // under Windows argument parsing. For example, C:\dir\ has 1 trailing backslash and
            // becomes "C:\dir\\" in quotes.
            int trailingBackslashes = text.Length - text.TrimEnd('\\').Length;
            return "\"" + text + new string('\\', trailingBackslashes) + "\"";
        }

        public void GetDriverVersionOfSATAController()
        {
            // The C# literal yields two backslashes in the WQL text, because WQL string literals
            // need the backslash escaped. LIKE with a trailing % matches any DeviceID that starts
            // with this prefix.
            string controllerHardWareid = string.Format("SELECT * FROM Win32_PnPSignedDriver WHERE DeviceID LIKE '{0}%'", "PCI\\\\VEN_8086&DEV_2822");
            try
            {
                ManagementObjectSearcher searcher =
                new ManagementObjectSearcher("root\\CIMV2",
                    controllerHardWareid);

                foreach (ManagementObject queryObj in searcher.Get())
                {

                }

            }
            catch (ManagementException e)
            {
                // Only ManagementException is caught and logged. Any other exception reaches the
                // caller.
                Console.WriteLine("An error occurred while querying for WMI data: " + e.Message);
            }
        }



        /// <summary>
        /// 执行rstcli.exe命令，获取Raid的状态（Raid级别及健康状态）
        /// @return
        ///       Intel芯片的Raid的Raid模式（0,1,5,10...）及健康状态（Degraded、Normal、Rebuilding、GeneralMigration）
        /// </summary>  
        public void GetIntelFakeRaidInfo(ref List<int> raidLevel, ref List<int> raidState, ref List<string> raidVolumeName)
        {
            ProcessStartInfo CmdProcessInfo = new ProcessStartInfo();
            string cmdOutput;
            bool createNoWindow = true;
            string filePath = string.Empty;
            string args = string.Empty;

            filePath = "rstcli.exe";
            args = "-I -v --comma";

            // The lookbehind and lookahead keep only the value between the labels. On "Name:
            // VOLUME1, Raid Level: 0, Size: 316 GB, State: Normal, System: No", the three patterns
            // give "VOLUME1", "0" and "Normal". Because . does not match a newline, each match
            // stays on one line.
            string leftIndicator = "(?<=Name: )(.*)(?=, Raid)";
            string volLvlSzStriInd = "(?<=Raid Level: )(.*)(?=, Size)";
            // The "State: Healthy" lines under AVAILABLE VOLUME SPACE have no ", System" after
            // them, so they are not matched by this pattern.
            string stateIndicator = "(?<=State: )(.*)(?=, System)";
            string targStr = string.Empty;

            try
            {
                Console.WriteLine("Arguments = {0}", args);
                CmdProcessInfo.FileName = filePath;
                CmdProcessInfo.Arguments = args;
                CmdProcessInfo.UseShellExecute = false;
                CmdProcessInfo.CreateNoWindow = createNoWindow;
                CmdProcessInfo.RedirectStandardOutput = true;
                CmdProcessInfo.WindowStyle = ProcessWindowStyle.Normal;

                using (Process pProcess = Process.Start(CmdProcessInfo))
                {
                    cmdOutput = pProcess.StandardOutput.ReadToEnd();
                    pProcess.WaitForExit();
                }

                //目標命令的輸出為以下形式，如下: {B C} 中“B” 為RAID Volume Name，“C” 為RAID Level級別。Intel RAID Level只能為0, 1, 5, 10四種模式
                //--VOLUME INFORMATION--
                //   Name: VOLUME1, Raid Level: 0, Size: 316 GB, State: Normal, System: No 
                //   Disks: SN#WD-WCAV58667575, SN#WD-WCAV58575324 
                //   Vendor: Intel(R), Cache Policy: Unknown 
                //   Chunk(stripe) size: 16KB                
                //--AVAILABLE VOLUME SPACE--
                //   State: Healthy 
                //   Size: 201103 MB 
                //--VOLUME INFORMATION--
                //   Name: VOLUME2, Raid Level: 0, Size: 316 GB, State: Normal, System: No 
                //   Disks: SN#WD-WCAV58667575, SN#WD-WCAV58575324 
                //   Vendor: Intel(R), Cache Policy: Unknown 
                //   Chunk(stripe) size: 16KB                    
                //--AVAILABLE VOLUME SPACE--
                //   State: Healthy 
                //   Size: 201103 MB

                //利用"--VOLUME INFORMATION--"來分割擷取出來的資料，每一段對應一個RAID Volume。
                foreach (string subStr in System.Text.RegularExpressions.Regex.Split(cmdOutput, "--VOLUME INFORMATION--"))
                {
                    // A segment with no "Name: ... , Raid" text, such as an empty lead-in before
                    // the first header, adds nothing to the lists.
                    System.Text.RegularExpressions.Match LeftIndicatorMatch = System.Text.RegularExpressions.Regex.Match(subStr, leftIndicator);
                    // Each list gets an entry only when its own pattern matches, so the three
                    // lists line up by index only when every segment matches all three patterns or
                    // none of them.
                    if (LeftIndicatorMatch.Success)
                    {
                        System.Text.RegularExpressions.Group GrpIntelVolumeName = LeftIndicatorMatch.Groups[0];
                        raidVolumeName.Add(GrpIntelVolumeName.ToString());
                    }

                    System.Text.RegularExpressions.Match RaidLevelMatch = System.Text.RegularExpressions.Regex.Match(subStr, volLvlSzStriInd);
                    if (RaidLevelMatch.Success)
                    {
                        System.Text.RegularExpressions.Group GrpIntelRaidLevel = RaidLevelMatch.Groups[0];    //擷取Raid Level (Raid1, Raid5, Raid10等) 模式
                        // Convert.ToInt32 throws on non-numeric text. The empty catch below then
                        // ends parsing silently, leaving the lists partly filled.
                        raidLevel.Add(Convert.ToInt32(GrpIntelRaidLevel.ToString()));
                    }

                    System.Text.RegularExpressions.Match StateMatch = System.Text.RegularExpressions.Regex.Match(subStr, stateIndicator);
                    if (StateMatch.Success)
                    {
                        targStr = StateMatch.Groups[0].ToString();
                        int ruleForState = -1;
                        // Degraded is checked before Normal here, which is the reverse of the
                        // rstcli status methods above. Text with none of the four words is
                        // recorded as -1.
                        if (targStr.Contains("Degraded"))
                        {
                            ruleForState = 0;
                        }
                        else if (targStr.Contains("Normal"))
                        {
                            ruleForState = 1;
                        }
                        else if (targStr.Contains("Rebuilding"))
                        {
                            ruleForState = 2;
                        }
                        else if (targStr.Contains("GeneralMigration"))
                        {
                            ruleForState = 3;
                        }

                        raidState.Add(ruleForState);
                    }
                }
            }
            catch (Exception)
            {
            }
        }


        /// <summary>
        /// 获取软件模拟RAID信息
        /// </summary>
        /// <param name="raidLevel"> 存储RAID模式（0,1,5,10...）信息</param>
        /// <param name="raidState"> 存储健康状态（故障，正常状态，正在rebuild...）</param>
        /// <param name="raidVolumeName"> 卷名信息 </param>
        public void GetSWRaidInfo(ref List<int> raidLevel, ref List<int> raidState, ref List<string> raidVolumeName)
        {
            // Sends the command to the diskpart process started by the constructor. Its output is
            // read from the same shared stream.
            _process.StandardInput.WriteLine("list volume");
            List<string> resultList = new List<string>();
            string temp;
            bool flag = true;
            // The single | always evaluates ReadLine. While flag is true, reading continues past
            // blank lines until the first line containing "Volume" appears. After that, the first
            // empty line ends the loop, so only the block of "Volume" rows is collected.
            while (((temp = _process.StandardOutput.ReadLine()) != string.Empty) | flag)
            {
                if (temp.Contains("Volume"))
                {
                    resultList.Add(temp);
                    flag = false;
                }
            }

            int levelValue = -1;
            int stateValue = 0;

            // Starts at 1, skipping the first collected row, which in diskpart's volume table is
            // the column header that also contains "Volume".
            for (int i = 1; i < resultList.Count; i++)
            {
                if (resultList[i].Contains("Volume"))
                {
                    levelValue = GetMode(resultList, i);
                    stateValue = GetStatus(resultList, i);


                    // Rows whose type word maps to no RAID mode get -1 from GetMode and are not
                    // reported, so plain volumes are left out.
                    if (levelValue != -1)
                    {
                        string volumeName = string.Empty;
                        string[] nameAndLetter = resultList[i].Split((new string[] { " " }), StringSplitOptions.RemoveEmptyEntries);
                        // Splitting on spaces with empty entries removed turns a row beginning
                        // "Volume 2" into tokens "Volume" and "2", which gives the name
                        // "SW_Raid_Volume_2".
                        volumeName = string.Format("SW_Raid_{0}_{1}", nameAndLetter[0], nameAndLetter[1]);
                        raidLevel.Add(levelValue);
                        raidState.Add(stateValue);
                        raidVolumeName.Add(volumeName);
                        Console.WriteLine(resultList[i]);
                    }
                }
            }
        }

        /// <summary>
        /// 获取软件模拟RAID的模式信息
        /// </summary>
        /// <param name="rows">读取到的字符串list</param>
        /// <param name="i">指定盘正在处理的行数</param>
        /// <returns>RAID模式，非RAID卷返回-1</returns>
        private int GetMode(List<string> rows, int i)
        {
            int st = -1;

            // Takes the text from index 39 onward and uses its first space-separated word. With
            // StringSplitOptions.None, text that starts with a space yields an empty word, which
            // falls to the default case.
            switch (rows[i].Substring(39).Split(new string[] { " " }, StringSplitOptions.None)[0])
            {
                case "Stripe":
                    st = 0;
                    break;
                case "Mirror":
                    st = 1;
                    break;
                // Spanned is mapped to 2, which is outside the usual RAID numbering used for the
                // other cases.
                case "Spanned":
                    st = 2;
                    break;
                case "RAID-5":
                    st = 5;
                    break;
                default:
                    return -1;
            }

            return st;
        }


        /// <summary>
        /// 获取软件模拟RAID的健康状态
        /// </summary>
        /// <param name="rows">读取到的字符串list</param>
        /// <param name="i">指定盘正在处理的行数</param>
        /// <returns>健康状态</returns>
        private int GetStatus(List<string> rows, int i)
        {
            // Starts at 0, so a row with no recognised word is reported the same way as a failed
            // one.
            int sw_state = 0;

            String[] okStr = { "Fehlerfre", "OK", "Healthy" };
            String[] subingStr = { "Rebuild" };
            String[] failStr = { "Failed", "At Risk", "Fehlerhaf" };

            // The whole row is searched, and the groups are checked in the order ok, rebuild,
            // fail. For example, a row containing both "Healthy" and "At Risk" yields 1.
            if (okStr.Any(x => rows[i].Contains(x)))
            {
                sw_state = 1;
            }
            else if (subingStr.Any(x => rows[i].Contains(x)))
            {
                sw_state = 2;
            }
            else if (failStr.Any(x => rows[i].Contains(x)))
            {
                sw_state = 0;
            }

            return sw_state;
        }

        /// <summary>
        /// 通过WMI查询SCSI控制器的DeviceID是否含有Intel厂商ID（8086）来确认是否为Raid模式
        /// @return
        ///       是否为Raid模式
        /// </summary>  
        public bool CheckRaidMode()
        {
            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher
                   ("root\\CIMV2", "SELECT * FROM Win32_SCSIController");

                // Returns true at the first controller whose DeviceID contains the substring. It
                // returns false when none match or when no controllers are listed.
                foreach (ManagementObject queryObj in searcher.Get())
                {
                    if (queryObj.Properties["DeviceID"].Value.ToString().Contains("8086"))
                    {
                        return true;
                    }
                }
                return false;
            }
            catch (ManagementException ex)
            {
                // Only WMI errors are turned into false. Other exception types reach the caller.
                Console.WriteLine("An error occurred while querying for WMI Controller data: " + ex.Message);
                return false;
            }
        }



    }
}
