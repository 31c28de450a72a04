/*
 * Reads the SRSource revision out of a binary project file two folders above the working directory
 * and stores it as the SR_PROJECT_REVISION string define in SRRevision_prv.h. Main extracts and
 * checks the revision, then compares it with the value already in the header. Only when they
 * differ does it call WriteSRFile to regenerate the whole header, or UpdateSRFile to write back
 * the lines it already read with the define replaced. Every path is relative, so the folder check
 * at startup guards all file access, and write failures set the process exit code to 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;

namespace SRRevision
{
    class Program
    {
        static void Main(string[] args)
        {
            string oldPath = Directory.GetCurrentDirectory();
            string current_path = Directory.GetCurrentDirectory();
            
            //Workaround to enforce TFS branch .\util_prj\tools\Utilities\SRRevision.exe stay on the correct path
            if (!current_path.EndsWith("Utilities"))
            {
                // Returns before any file is read or written, leaving the exit code at 0.
                Console.WriteLine("SRRevision versions" + Assembly.GetExecutingAssembly().GetName().Version.ToString() + "and newer requires to be located under \\tools\\Utilities  folder !!!");
                return;
            }

            Console.WriteLine("SRRevision version " + Assembly.GetExecutingAssembly().GetName().Version.ToString());
            
            string sw_version = "";

            Console.WriteLine("Checking SRSource version...");
            
            // If this project file is absent, sw_version stays empty and the revision later
            // becomes "not found".
            if (File.Exists(@"..\..\source\SRSource\_SRSource.pj"))
            {
                StreamReader sr = File.OpenText(@"..\..\source\SRSource\_SRSource.pj");

                while (!sr.EndOfStream)
                {
                    string buf = sr.ReadLine();
                    
                    // Lines starting with this fixed prefix are candidate records, and a later
                    // match overwrites an earlier one in sw_version.
                    if (buf.StartsWith("\0\x0001\0>\0\0\0\x0015SRSource/_SRSource.pj"))
                    {
                        sw_version = buf;
                        // ReadLine can split the record at a line-break byte, so one following
                        // line is appended without the break, and the record is discarded if it
                        // still lacks the trailing marker.
                        if (!sw_version.EndsWith("SRSource/_SRSource.pj\0"))
                        {
                            if (!sr.EndOfStream)
                            {
                                sw_version = sw_version + sr.ReadLine();
                                if (!sw_version.EndsWith("SRSource/_SRSource.pj\0"))
                                {
                                    sw_version = "";
                                }
                            }
                            else
                            {
                                sw_version = "";
                            }
                        }

                        List<char> t_str = new List<char>();
                        t_str.AddRange(sw_version.ToCharArray());

                        // Control characters, including the NUL bytes, become spaces so that Trim
                        // and IndexOf(' ') below can isolate the revision token.
                        for (int i = 0; i < t_str.Count; i++)
                        {
                            if (t_str[i] < ' ')
                            {
                                t_str[i] = ' ';
                            }
                        }
                        sw_version = new string(t_str.ToArray());
                    }
                }

                sr.Close();
            }
            string src_version = "";
            
            try
            {
                if (!sw_version.Equals(""))
                {
                    // Skips the first 30 characters of the record and keeps the text up to the
                    // next space. A record shorter than 30 characters, or one with no space after
                    // the token, throws, and the catch turns that into "not build".
                    src_version = sw_version.Substring(30).Trim();
                    src_version = src_version.Substring(0, src_version.IndexOf(' ')).Trim();

                    // Any character other than a digit or a dot marks the token as not a revision;
                    // for example "1.2.3" passes and "1.2a" does not.
                    if (Regex.Match(src_version, @"[^0-9.]").Success)
                    {
                        src_version = "not build";
                    }
                }
                else
                {
                    src_version = "not found";
                }
            }
            catch
            {
                // The fallback values "not found" and "not build" are also written into the header
                // as the revision string.
                src_version = "not build";
            }

            Console.WriteLine("SRSource version " + src_version);

            if (src_version.Length > 0)
            {
                if (File.Exists(@"..\..\source\LibraryPrm\SRRevision_prv.h"))
                {
                    string current_version = "";

                    // Every line is kept so that UpdateSRFile can write the file back with only
                    // the define line changed.
                    StreamReader sr = File.OpenText(@"..\..\source\LibraryPrm\SRRevision_prv.h");
                    List<string> lines = new List<string>();
                    while (!sr.EndOfStream)
                    {
                        string buf = sr.ReadLine();
                        if (buf.Contains("#define SR_PROJECT_REVISION"))
                        {
                            // The value starts after the 28-character "#define SR_PROJECT_REVISION
                            // " and its opening quote, and the closing quote is dropped. For
                            // example, "#define SR_PROJECT_REVISION \"1.5\"" has 33 characters, so
                            // Substring(29, 3) gives 1.5; this assumes the define starts at column
                            // 0.
                            current_version = buf.Substring(29, buf.Length - 30);
                            buf = "#define SR_PROJECT_REVISION " + "\"" + src_version + "\"";
                        }
                        lines.Add(buf);
                    }

                    // The reader has to be closed here because both writers reopen this same file
                    // for writing.
                    sr.Close();

                    // An unchanged revision leaves the file untouched, and an empty current value
                    // means no usable define was found, so the header is regenerated from scratch
                    // instead.
                    if (!current_version.Equals(src_version))
                    {
                        if (current_version.Equals(""))
                        {
                            //Adding SRRevision_prv.h file
                            WriteSRFile(src_version.Trim());
                        }
                        else
                        {
                            //Update SRRevision_prv.h file
                            UpdateSRFile(lines);
                        }
                    }
                }
                else
                {
                    //Adding SRRevision_prv.h file
                    WriteSRFile(src_version.Trim());
                }
            }

            Directory.SetCurrentDirectory(oldPath);
        }

        /// <summary>
        /// Create the SRRevision_prv.h file using UTF8 file encoding
        /// </summary>
        private static void WriteSRFile(string revision)
        {
            try
            {
                //Workaround to remove Read-Only state from file
                if (File.Exists(@"..\..\source\LibraryPrm\SRRevision_prv.h"))
                {
                    try
                    {
                        // Clears only the read-only flag; if that fails the error is ignored, and
                        // the FileStream below raises the failure instead.
                        if ((File.GetAttributes(@"..\..\source\LibraryPrm\SRRevision_prv.h") & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                        {
                            File.SetAttributes(@"..\..\source\LibraryPrm\SRRevision_prv.h", File.GetAttributes(@"..\..\source\LibraryPrm\SRRevision_prv.h") & ~FileAttributes.ReadOnly);
                        }
                    }
                    catch { }
                }
                // FileMode.Create truncates an existing file, so the whole header is replaced;
                // StreamWriter writes UTF-8 by default.
                FileStream fs = new FileStream(@"..\..\source\LibraryPrm\SRRevision_prv.h", FileMode.Create, FileAccess.Write);
                StreamWriter sw = new StreamWriter(fs);

                sw.WriteLine("/**");
                sw.WriteLine(" *");
                sw.WriteLine(" *  @file");
                sw.WriteLine(" *");
                sw.WriteLine(" *  @brief      Auto-generated file about SR version.");
                sw.WriteLine(" *");
                // Records the version of this tool in the generated header.
                sw.WriteLine(" *  @details    SRRevision.exe tool version: " + Assembly.GetExecutingAssembly().GetName().Version.ToString());
                sw.WriteLine(" *");
                sw.WriteLine(" *  $Header: SRRevision/Program.cs 1.2 2013/08/22 16:59:37EDT Jane Doe (DOEJ) Exp  $");
                sw.WriteLine(" *");
                sw.WriteLine(" *  @copyright  Copyright " + DateTime.Now.Year + "-$Date: 2013/08/22 16:59:37EDT $. Example Corporation. All rights reserved - CONFIDENTIAL");

                sw.WriteLine(" */");
                sw.WriteLine("//---------------------------------------------------------------------------------------------------------------------");
                sw.WriteLine("#ifndef SRREVISION_PRV_H_");
                sw.WriteLine(" #define SRREVISION_PRV_H_");
                sw.WriteLine(" ");
                // The quoted form here matches what Main parses back at index 29 on a later run.
                sw.WriteLine("#define SR_PROJECT_REVISION " + "\"" + revision + "\"");
                sw.WriteLine("//---------------------------------------------------------------------------------------------------------------------");
                sw.WriteLine("#endif //SRREVISION_PRV_H_");

                sw.Close();
                fs.Close();
            }
            catch
            {
                Console.WriteLine("Error writing the SRRevision_prv.h file!!!!");
                // Leaves the header possibly incomplete, but the nonzero exit code lets a calling
                // build step notice the failure.
                Environment.ExitCode = 1;
            }
        }

        /// <summary>
        /// Create or update the SRRevision_prv.h file using UTF8 file encoding and preserve the Revision History
        /// </summary>
        private static void UpdateSRFile(List<string> content)
        {
            try
            {
                //Workaround to remove Read-Only state from file
                if (File.Exists(@"..\..\source\LibraryPrm\SRRevision_prv.h"))
                {
                    try
                    {
                        if ((File.GetAttributes(@"..\..\source\LibraryPrm\SRRevision_prv.h") & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                        {
                            File.SetAttributes(@"..\..\source\LibraryPrm\SRRevision_prv.h", File.GetAttributes(@"..\..\source\LibraryPrm\SRRevision_prv.h") & ~FileAttributes.ReadOnly);
                        }
                    }
                    catch { }
                }
                FileStream fs = new FileStream(@"..\..\source\LibraryPrm\SRRevision_prv.h", FileMode.Create, FileAccess.Write);
                StreamWriter sw = new StreamWriter(fs);

                // Lines are written back in the order they were read, and the WriteLine calls end
                // every line, including the last, with the platform newline.
                foreach (string line in content)
                {
                    sw.WriteLine(line);
                }

                sw.Close();
                fs.Close();
            }
            catch
            {
                Console.WriteLine("Error updating the SRRevision_prv.h file!!!!");
                // As in WriteSRFile, failure is reported only through the console and the exit
                // code.
                Environment.ExitCode = 1;
            }
        }
    }
}
