/*
 * Starts external programs for the monitor in three ways: capture their standard output and wait
 * for them, start them hidden without waiting, or start them hidden and wait without capturing
 * anything. Every method writes a line to the console before starting and catches any exception
 * itself, so callers never see a failure. They get an empty string instead.
 */
using System;
using System.Diagnostics;

namespace HardwareMonitor {
    /// <summary>
    /// Utils公開功能函式
    /// </summary>
    public class Utils {
        /// <summary>
        /// 類別函數： ExecuteProgram
        /// 功能： 執行外部程式
        /// </summary>
        public string ExecuteProgram(string fileName, string arguments) {

            ProcessStartInfo startInfo = new ProcessStartInfo();

            startInfo.FileName = fileName;
            startInfo.Arguments = arguments;
            // Standard output can only be redirected when the shell is not used; with
            // UseShellExecute true, Process.Start throws.
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;

            Console.WriteLine ("Arguments = {0}", arguments);

            try 
            {
                // The redirected output is read to the end, so the program never waits on a full
                // pipe, and returned.
                using (Process exeProcess = Process.Start(startInfo))
                {
                    string result = exeProcess.StandardOutput.ReadToEnd();
                    exeProcess.WaitForExit();
                    return result;
                }
            } 
            catch 
            {  
                // A missing program or any other start error ends here, so an empty return can
                // mean either failure or a program that printed nothing.
                Console.WriteLine ("ExecuteProgram fail");
            }

            return "";
        }

        public String ExecuteProgram(string fileName, string arguments, bool createNoWindow)
        {
           
            ProcessStartInfo startInfo = new ProcessStartInfo();

            Console.WriteLine ("Arguments = {0}", arguments);

            // With true the program is only launched and "" comes back at once; with false the
            // call behaves like the two-argument overload.
            if (createNoWindow)
            {
                startInfo.FileName = fileName;
                startInfo.Arguments = arguments;
                // Shell execution allows no redirection, so this branch cannot capture output and
                // does not wait for the program.
                startInfo.UseShellExecute = true;
                startInfo.CreateNoWindow = createNoWindow;
                startInfo.RedirectStandardOutput = false;
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                
                try
                {
                    // The Process object is released at once while the program keeps running, and
                    // ?. skips disposal when Process.Start returns null.
                    Process.Start(startInfo)?.Dispose();
                }
                catch
                {
                    Console.WriteLine("ExecuteProgram fail");
                }
            }
            else
            {
                startInfo.FileName = fileName;
                startInfo.Arguments = arguments;
                startInfo.UseShellExecute = false;
                startInfo.CreateNoWindow = createNoWindow;
                startInfo.RedirectStandardOutput = true;

                try
                {
                    using (Process exeProcess = Process.Start(startInfo))
                    {
                        string result = exeProcess.StandardOutput.ReadToEnd();
                        exeProcess.WaitForExit();
                        return result;
                    }
                }
                catch
                {
                    Console.WriteLine("ExecuteProgram fail");
                }
            }

            return "";
        }
        public String ExecuteProgramWithoutRedirect(string fileName, string arguments)
        {

            ProcessStartInfo startInfo = new ProcessStartInfo();

            startInfo.FileName = fileName;
            startInfo.Arguments = arguments;
            startInfo.UseShellExecute = true;
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;

            Console.WriteLine(fileName);
            try
            {
                using (Process exeProcess = Process.Start(startInfo))
                {
                    // Blocks the caller until the hidden program ends; nothing is captured, so the
                    // result is always "".
                    exeProcess.WaitForExit();
                }
            }
            catch
            {
                Console.WriteLine("ExecuteProgram fail");
            }

            return "";
        }

    }
}
