/*
 * Writes an MD5 manifest for a file or a directory tree, or checks the files listed in an existing
 * .md5 manifest. Main reads the arguments by position: the first is the path, a second "-check"
 * selects checking, and a third "-debug" sets the shared showLog flag. Generation runs
 * DoGenerateMD5, then GetFileMD5Recursively, then GetMD5Checksum, collecting "hash *path" lines
 * that WriteMD5File saves. Checking reads those lines back with ReadMD5File and compares each
 * stored hash with a fresh one. ShowResultLOG prints every message and also writes it to log files
 * when showLog is set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace MD5Generater
{
    class Program
    {
        /// <summary>
        /// Set only in Main from the third argument, before any message is logged; ShowResultLOG
        /// reads it to decide whether to write log files.
        /// </summary>
        static bool showLog;
        /// <summary>
        /// Tries the "\\?\" extended-length form of the path, which lifts the usual Windows length
        /// limit. If GetAttributes fails on that form, for example because the path is missing or
        /// not absolute, the path is returned unchanged.
        /// </summary>
        static string GetValidPath(string path) 
        {
            var validPath = @"\\?\" + path;
            try
            {
                File.GetAttributes(validPath);
                return validPath;
            }
            catch
            {
                return path;
            }
        }
        /// <summary>
        /// Exit codes in check mode are 0 for pass, -1 for a hash mismatch or a listed file that is
        /// missing, and -99 for a bad extension, a missing manifest or an exception. Generate mode
        /// and empty arguments return normally. Because flags are matched by position, "-debug" is
        /// seen only as the third argument, so a second argument must come first.
        /// </summary>
        static void Main(string[] args)
        {
            if (args != null && args.Length > 0)
            {
                bool isCheck = false;
                string path = args[0];
                if (args != null && args.Length > 1)
                {
                    if (args[1].ToUpperInvariant() == "-CHECK")
                    {
                        isCheck = true;
                    }
                }
                if (args != null && args.Length > 2)
                {
                    if (args[2].ToUpperInvariant() == "-DEBUG")
                    {
                        showLog = true;
                    }
                }
                if (isCheck)
                {
                    try
                    {
                        bool isPass = true;
                        if (path.ToLowerInvariant().EndsWith(".md5"))
                        {
                            ShowResultLOG("checkMD5, MD5 Path=" + path, "success");
                            if (!File.Exists(path))
                            {
                                ShowResultLOG("The check md5 path does not exist, please check!", "success");
                                Environment.Exit(-99);
                            }
                            var lines = ReadMD5File(path);
                            foreach (var line in lines)
                            {
                                // A line such as "0cc1... *a\b.txt" splits into the hash plus a
                                // trailing space and the path. Lines with no '*' or with more than
                                // one are skipped and do not fail the check.
                                var values = line.Split('*');
                                if (values.Length == 2)
                                {
                                    // Trim drops the space that the generator writes before the
                                    // '*'; the path part is not trimmed.
                                    var oldMD5 = values[0].Trim();
                                    var readPath = values[1];
                                    if (!Path.IsPathRooted(readPath))
                                    {
                                        // Relative entries are resolved against the manifest's
                                        // folder, which is where generation places the manifest
                                        // and what its paths are relative to.
                                        readPath = Path.Combine(Path.GetDirectoryName(path), readPath);
                                    }
                                    if (File.Exists(readPath))
                                    {
                                        var readMD5 = GetMD5Checksum(readPath);
                                        // The comparison ignores case, so manifests with
                                        // upper-case hex still pass.
                                        if (oldMD5.ToUpperInvariant() != readMD5.ToUpperInvariant())
                                        {
                                            ShowResultLOG($"File check fail, path = {readPath} , check_File_Path_MD5 = {readMD5}", "success");
                                            isPass = false;
                                        }
                                        else
                                        {
                                            ShowResultLOG("File check pass, path = " + readPath, "success");
                                        }
                                    }
                                    else
                                    {
                                        ShowResultLOG("File not exist, path = " + readPath, "success");
                                        isPass = false;
                                    }
                                }
                            }
                            ShowResultLOG("RESULT=" + (isPass ? "PASS" : "FAIL"), "success");
                            Environment.Exit(isPass ? 0 : -1);
                        }
                        else
                        {
                            ShowResultLOG("The check md5 file extension type is not '.md5', please check!", "success");
                            Environment.Exit(-99);
                        }
                    }
                    catch (Exception ex)
                    {
                        ShowResultLOG("The check md5 get exception:" + ex.Message, "success");
                        Environment.Exit(-99);
                    }
                }
                else
                {
                    DoGenerateMD5(path, true);
                }
            }
            else
            { 
                ShowResultLOG("error : Empty args", "fail");
            }
        }
        /// <summary>
        /// Returns the collected "hash *path" lines. On any exception it logs the error and returns
        /// the lines gathered so far, which may be only some of them. Main always passes saveFile
        /// as true.
        /// </summary>
        static List<string> DoGenerateMD5(string path, bool saveFile) 
        {
            List<string> mapping = new List<string>();
            try
            {
                path = GetValidPath(Path.GetFullPath(path));
                // Throws when the path does not exist, which sends control to the catch block
                // instead of hashing.
                File.GetAttributes(path);
                FileInfo rootInfo = new FileInfo(path);
                if ((rootInfo.Attributes & FileAttributes.Directory) == FileAttributes.Directory)
                {
                    DirectoryInfo dirInfo = new DirectoryInfo(path);
                    // The manifest is written inside the directory and named after it, e.g.
                    // "C:\d\d.md5". It is passed down as ignoreFilePath so an older manifest is
                    // not hashed into the new one.
                    string md5FilePath = Path.Combine(path, dirInfo.Name + ".md5");
                    // The trailing separator makes the stripped names relative, e.g. root "C:\d"
                    // and file "C:\d\a\b.txt" give "a\b.txt". Because the root carries the "\\?\"
                    // prefix, FullName must carry it too for Replace to match.
                    GetFileMD5Recursively(dirInfo, path.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, mapping, md5FilePath);
                    if (saveFile)
                    {
                        WriteMD5File(mapping, md5FilePath);
                    }
                }
                else
                {
                    var readMD5 = GetMD5Checksum(path);
                    // Only the file name is stored. The manifest goes next to the file as
                    // "a.txt.md5", so check mode resolves the name against that same folder.
                    mapping.Add(readMD5 + " *" + rootInfo.Name);
                    if (saveFile)
                    {
                        WriteMD5File(mapping, path + ".md5");
                    }
                }
            }
            catch (Exception ex)
            {
                ShowResultLOG(ex.Message + "\r\n" + ex.StackTrace, "exception");
            }
            return mapping;
        }
        /// <summary>
        /// The type picks the log file: "success" appends to one shared log.txt, while "fail" and
        /// "exception" go to files dated by the current day. All of them sit in a "log" folder
        /// beside the executable.
        /// </summary>
        static void ShowResultLOG(string message, string type)
        {
            Console.WriteLine(message);
            if (!showLog)
            {
                return;
            }
            var logDirPath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\log";
            if (!Directory.Exists(logDirPath))
            {
                Directory.CreateDirectory(logDirPath);
            }
            string fileName = "";
            switch (type)
            {
                case "success":
                    fileName = "\\log.txt";
                    break;
                case "fail":
                    fileName = "\\Fail_" + DateTime.Now.ToString("yyyyMMdd") + ".txt";
                    break;
                case "exception":
                    fileName = "\\Exception_" + DateTime.Now.ToString("yyyyMMdd") + ".txt";
                    break;
            }
            var fileFullPath = logDirPath + fileName;
            bool isCreate = false;
            // An existing log file is opened in append mode; otherwise a new file is created.
            if (!File.Exists(fileFullPath))
            {
                isCreate = true;
            }
            StreamWriter sw = new StreamWriter(new FileStream(fileFullPath, isCreate ? FileMode.Create : FileMode.Append, FileAccess.Write));
            sw.BaseStream.Seek(0, SeekOrigin.End);
            sw.WriteLine(message);
            sw.Flush();
            sw.Close();
        }
        /// <summary>
        /// Any existing manifest is deleted first and the file is rewritten from scratch. It uses
        /// the big5 encoding, which ReadMD5File must use too so that non-ASCII names read back the
        /// same.
        /// </summary>
        static void WriteMD5File(List<string> md5s, string destPath)
        {
            if (File.Exists(destPath))
            {
                File.Delete(destPath);
            }
            StreamWriter sw = new StreamWriter(new FileStream(destPath, FileMode.Create, FileAccess.Write), Encoding.GetEncoding("big5"));
            sw.BaseStream.Seek(0, SeekOrigin.End);
            foreach (var md5 in md5s)
            {
                sw.WriteLine(md5);
            }
            sw.Flush();
            sw.Close();
        }
        /// <summary>
        /// Reads every line, empty ones included, with the same big5 encoding that WriteMD5File
        /// uses. Check mode skips lines that lack exactly one '*'.
        /// </summary>
        static List<string> ReadMD5File(string destPath)
        {
            List<string> readLines = new List<string>();
            FileStream fs = new FileStream(destPath, FileMode.Open, FileAccess.Read);
            StreamReader sr = new StreamReader(fs, Encoding.GetEncoding("big5"));
            while (!sr.EndOfStream)
            {
                readLines.Add(sr.ReadLine());
            }
            sr.Close();
            fs.Close();
            return readLines;
        }
        /// <summary>
        /// Within each directory, files are added in name order before its subdirectories are
        /// visited, and subdirectories are visited in the order GetDirectories returns them.
        /// Removing escapePath turns each full name into a path relative to the root.
        /// </summary>
        static void GetFileMD5Recursively(DirectoryInfo dirInfo, string escapePath, List<string> mapping, string ignoreFilePath)
        {
            FileInfo[] fis = dirInfo.GetFiles();
            var fisOrder = fis.OrderBy(f => f.Name);
            foreach (FileInfo info in fisOrder)
            {
                // The check compares exact strings, so it skips the manifest only when its path
                // has the same "\\?\" form as FullName.
                if (info.FullName != ignoreFilePath)
                {
                    mapping.Add(GetMD5Checksum(info.FullName) + " *" + info.FullName.Replace(escapePath, ""));
                }
            }
            DirectoryInfo[] dirs = dirInfo.GetDirectories();
            foreach (DirectoryInfo info in dirs)
            {
                GetFileMD5Recursively(info, escapePath, mapping, ignoreFilePath);
            }
        }
        /// <summary>
        /// BitConverter gives "D4-1D-8C-..." style text. Removing the dashes and lowering the case
        /// gives the 32-character lower-case hex digest stored in manifests.
        /// </summary>
        public static string GetMD5Checksum(string filePath)
        {
            using (var md5 = MD5.Create())
            {
                using (var stream = File.OpenRead(filePath))
                {
                    return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                }
            }
        }
    }
}
