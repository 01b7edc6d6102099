using System;

namespace DeleteNetSnmpBat
{
    class Program
    {
        static void Main(string[] args)
        {
            Console.WriteLine("Delete File");
            // An installed file is deleted only when its new copy is there to take its place, so a
            // second run keeps the files that the first one moved in.
            if (System.IO.File.Exists("C:\\usr\\bin\\registeragent.bat")) DeleteFile("C:\\usr\\registeragent.bat");
            if (System.IO.File.Exists("C:\\usr\\bin\\unregisteragent.bat")) DeleteFile("C:\\usr\\unregisteragent.bat");

            // File.Move throws when the destination already exists, so the deletes must run first;
            // a failed delete leaves the old file and makes this move throw, as does a missing new
            // copy.
            MoveFile("registeragent.bat");
            MoveFile("unregisteragent.bat");
        }

        static void MoveFile(string filename)
        {
            var sourcePath = "C:\\usr\\bin\\" + filename;
            var destinationPath = "C:\\usr\\" + filename;
            System.IO.File.Move(sourcePath, destinationPath);
        }

        static void DeleteFile(string path)
        {
            if(System.IO.File.Exists(path))
            {
                try
                {
                    System.IO.File.Delete(path);
                }
                catch(System.IO.IOException e)
                {
                    Console.WriteLine(e.Message);
                }
            }
        }
    }
}
