/*
 * Writes an MD5 sidecar file for each file in the current working directory, skipping existing
 * .md5 files and the running executable, then prints how many files it processed. Each digest
 * comes from MD5Generator.Generate and becomes the only content of name.md5, replacing any earlier
 * one.
 */
using System;
using System.IO;
using System.Diagnostics;

namespace MD5Generator
{
    /// <summary>
    /// MD5 generator
    /// </summary>
    internal class Program
    {
        static void Main(string[] args)
        {
            Console.WriteLine("ClassRPG MD5 generator");
            Console.WriteLine("Generating MD5 hash for files in the current directory\n");

            MD5Generator md5gen = new MD5Generator();
            int count = 0;
            // File names are compared against this to skip the program's own executable, which
            // assumes an .exe extension.
            string selfName = Process.GetCurrentProcess().ProcessName + ".exe";

            DirectoryInfo d = new DirectoryInfo(Directory.GetCurrentDirectory());

            foreach(var file in d.GetFiles())
            {
                if (file.Extension != ".md5" && file.Name != selfName)
                {
                    // Pads the name to 40 left-aligned columns so the status words line up.
                    Console.Write(String.Format("{0,-40}... ", file.Name));

                    using(FileStream fs = new FileStream(file.Name + ".md5", FileMode.Create, FileAccess.Write))
                    using (StreamWriter sw = new StreamWriter(fs))
                    {
                        sw.Write(md5gen.Generate(file));
                    }
                    
                    Console.WriteLine("ready");
                    count++;
                }
            }

            Console.WriteLine(String.Format("\nGenerated MD5 hash for {0} files", count));
            Console.WriteLine("\nProgram finished... you can exit with ESCAPE");
        }
    }
}
