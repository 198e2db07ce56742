/*
 * Lists or extracts the entries of a UPD package, first unpacking a .udc archive into the temp
 * directory with 7-Zip or EXPAND.EXE when needed. Main reads the arguments and picks a path by
 * file extension. For .udc input it waits for the unpacked file, processes it, then deletes it.
 * ProcessUPDFile reads a 32-byte header, then for each entry a null-terminated name, a 32-bit size
 * and that many bytes, each lowered by one when written out. Main may overwrite pathTo7zip before
 * Unpack checks whether that file exists.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Diagnostics;

namespace UdcExtract
{
    class Program
    {
        /// <summary>
        /// A relative path, so it is resolved against the current directory; the -7z= flag replaces
        /// it, and Unpack falls back to EXPAND.EXE when no file exists at this path.
        /// </summary>
        static string pathTo7zip = "7z.exe";

        static string Unpack(string filename)
        {
            if (File.Exists(pathTo7zip))
            {
                return UnpackUsing7zip(filename);
            }
            else
            {
                Console.WriteLine("7zip not found; will try using EXPAND.EXE");
                return UnpackUsingExpand(filename);
            }
        }

        static string UnpackUsing7zip(string filename)
        {
            Console.WriteLine("Unpacking UDC via 7zip.");

            // "e" extracts without stored folder paths, and -aot renames an existing file of the
            // same name in the temp directory, so the new output keeps the name returned below.
            string args = String.Format("e \"{0}\" -aot -o\"{1}\"", filename, Path.GetTempPath());
            bool success = RunCommand(pathTo7zip, args);
            if (success)
            {
                // GetTempPath ends with a separator, so plain concatenation works; "data.udc" is
                // expected to unpack to "<temp>data".
                return Path.GetTempPath() + Path.GetFileNameWithoutExtension(filename);
            }
            return null;
        }

        static string UnpackUsingExpand(string filename)
        {
            Console.WriteLine("Unpacking UDC via EXPAND.EXE.");

            // The trailing separator is trimmed from the destination folder before it is passed to
            // EXPAND.EXE.
            string args = String.Format("\"{0}\" \"{1}\"", filename, Path.GetTempPath().TrimEnd(Path.DirectorySeparatorChar));
            bool success = RunCommand("EXPAND.EXE", args);
            if (success)
            {
                // Unlike the 7-Zip path, the expected output keeps the full name: "data.udc"
                // becomes "<temp>data.udc".
                return Path.GetTempPath() + Path.GetFileName(filename);
            }
            return null;
        }

        /// <summary>
        /// Returns true only when the process starts, exits within the timeout (60000 ms, one
        /// minute, by default) and has exit code 0.
        /// </summary>
        static bool RunCommand(string path, string args, int timeout = 60000)
        {
            using (Process process = new Process())
            {
                process.StartInfo.FileName = path;
                process.StartInfo.Arguments = args;
                process.StartInfo.WindowStyle = ProcessWindowStyle.Minimized;

                try
                {
                    process.Start();
                }
                catch (System.ComponentModel.Win32Exception)
                {
                    Console.WriteLine("Error starting process.");
                    return false;
                }
                if (!process.WaitForExit(timeout))
                {
                    Console.WriteLine("Timed out; Killing process.");
                    process.Kill();
                    return false;
                }
                if (process.ExitCode != 0)
                {
                    return false;
                }
            }
            return true;
        }

        static void PrintFileInfo(string fname, int fsize)
        {
            // The n0 format adds group separators and no decimals, so 1234567 prints as
            // "1,234,567" under a culture that uses commas.
            Console.WriteLine(String.Format("* {0} ({1:n0} bytes)", fname, fsize));
        }

        // UPD file reading //

        struct UPDHeader
        {
            /// <summary>
            /// Stays null when the stream is too short for a header, which ProcessUPDFile then
            /// rejects.
            /// </summary>
            public string code;
            public int version;
            public int numFiles;
        }

        static UPDHeader ReadHeader(BinaryReader reader)
        {
            UPDHeader header = new UPDHeader();
            // The header is 4 chars, two Int16 values and 24 skipped bytes, which totals 32.
            // Shorter input returns a default header without reading anything.
            if (reader.BaseStream.Position + 32 <= reader.BaseStream.Length)
            {
                // With the ASCII encoding chosen by the caller, each char uses one byte, so this
                // consumes exactly 4 bytes.
                header.code = new String(reader.ReadChars(4));
                header.version = reader.ReadInt16();
                header.numFiles = reader.ReadInt16();
                reader.ReadBytes(24);
            }
            return header;
        }

        static string ReadCString(BinaryReader reader)
        {
            StringBuilder stringBuilder = new StringBuilder();
            // Stops at a NUL or at end of stream. A name cut off by the end of the file is
            // returned without error, and the size read that follows then throws
            // EndOfStreamException.
            while (reader.BaseStream.Position < reader.BaseStream.Length)
            {
                char c = reader.ReadChar();
                if (c == '\0')
                {
                    break;
                }
                else
                {
                    stringBuilder.Append(c);
                }
            }
            return stringBuilder.ToString();
        }

        static bool ExtractDecodedFile(BinaryReader reader, string destPath, int fsize)
        {
            // ReadBytes returns fewer bytes at end of stream instead of throwing, so the length
            // check catches a truncated entry.
            byte[] bytes = reader.ReadBytes(fsize);
            if (bytes.Length != fsize)
            {
                Console.WriteLine("Read failed.");
                return false;
            }
            for (int i = 0; i < fsize; i++)
            {
                // Byte arithmetic is unchecked by default, so a 0 byte wraps to 255.
                bytes[i]--;
            }
            // Creates the parent folders for entry names that contain subdirectories.
            Directory.CreateDirectory(Path.GetDirectoryName(destPath));
            File.WriteAllBytes(destPath, bytes);
            return true;
        }

        static bool ProcessUPDFile(string filename, string directory, bool doExtract)
        {
            // The trailing separator makes the StartsWith check below reject siblings: with
            // "C:\out\", the path "C:\out2\x" does not match, and "..\x" resolves to "C:\x" and is
            // refused.
            if (!directory.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                directory += Path.DirectorySeparatorChar;
            }
            directory = Path.GetFullPath(directory);

            try
            {
                using (BinaryReader br = new BinaryReader(File.Open(filename, FileMode.Open), Encoding.ASCII))
                {
                    UPDHeader header = ReadHeader(br);
                    // A header that was too short has a null code and fails here.
                    if (header.code != "UPD1" || header.version != 1)
                    {
                        Console.WriteLine("UPD file missing header or wrong version.");
                        return false;
                    }
                    Console.WriteLine(doExtract ? "Extracting files..." : "Listing files...");
                    Console.WriteLine();
                    for (int i = 0; i < header.numFiles; i++)
                    {
                        string fname  = ReadCString(br);
                        int    fsize  = br.ReadInt32();
                        // A negative size is rejected before it reaches ReadBytes or Seek.
                        if (fsize < 0)
                        {
                            Console.WriteLine("Corrupt or incomplete file.");
                            return false;
                        }
                        PrintFileInfo(fname, fsize);
                        if (doExtract)
                        {
                            string destPath = Path.GetFullPath(directory + fname);
                            if (!destPath.StartsWith(directory, StringComparison.Ordinal))
                            {
                                Console.WriteLine("File name leaves the output directory.");
                                return false;
                            }
                            if (!ExtractDecodedFile(br, destPath, fsize))
                            {
                                return false;
                            }
                        }
                        else
                        {
                            // Listing skips the data by seeking. Seeking past the end does not
                            // throw, so a truncated file fails on the next entry's size read
                            // instead.
                            br.BaseStream.Seek(fsize, SeekOrigin.Current);
                        }
                    }
                    // Bytes left after the declared number of entries only cause a warning.
                    if (br.BaseStream.Position < br.BaseStream.Length)
                    {
                        Console.WriteLine("Warning: extra data detected.");
                    }
                }
            }
            catch (EndOfStreamException)
            {
                Console.WriteLine("Corrupt or incomplete file.");
                return false;
            }
            return true;
        }

        // Main //

        static void PrintBanner()
        {
            Console.WriteLine();
            Console.WriteLine("-----------------------");
            Console.WriteLine("   TK2 UDC Extractor   ");
            Console.WriteLine("-----------------------");
            Console.WriteLine();
        }

        static void PrintHelp()
        {
            Console.WriteLine("Usage: UdcExtract <filename> [-list] [-dir=<outputDir>] [-7z=<filename>]");
        }

        static void Main(string[] args)
        {
            PrintBanner();

            if (args.Length < 1)
            {
                PrintHelp();
                return;
            }

            string inputfile = null;
            string outputDir = Path.Combine(Directory.GetCurrentDirectory(), "extracted");
            bool   shouldExtract = true;

            for (int i = 0; i < args.Length; i++)
            {
                // Any argument without a leading dash is taken as the input file, and the last
                // such argument wins.
                if (!args[i].StartsWith("-"))
                {
                    inputfile = args[i];
                }
                else if (args[i].Equals("-list", StringComparison.OrdinalIgnoreCase))
                {
                    shouldExtract = false;
                }
                else if (args[i].StartsWith("-dir=", StringComparison.OrdinalIgnoreCase))
                {
                    outputDir = args[i].Substring("-dir=".Length);
                }
                else if (args[i].StartsWith("-7z=", StringComparison.OrdinalIgnoreCase))
                {
                    pathTo7zip = args[i].Substring("-7z=".Length);
                }
                else
                {
                    Console.WriteLine(String.Format("Warning, unknown flag: {0}", args[i]));
                }
            }

            if (inputfile == null)
            {
                Console.WriteLine("No input file specified, aborting!");
                Console.WriteLine();
                PrintHelp();
                return;
            }

            if (!File.Exists(inputfile))
            {
                Console.WriteLine("Input file not found, aborting!");
                return;
            }

            // The extension is lowercased first, so ".UDC" matches too.
            if (Path.GetExtension(inputfile).ToLower() == ".udc")
            {
                string unpackedFile = Unpack(inputfile);

                // wait until we can access unpacked file
                int retry;
                // Polls up to 20 times at 200 ms, about 4 seconds in all. A null result from
                // Unpack never exists, so a failed unpack falls through to the abort below.
                for (retry = 0; retry < 20; retry++)
                {
                    Thread.Sleep(200);
                    if (File.Exists(unpackedFile))
                    {
                        break;
                    }
                }
                
                if(!File.Exists(unpackedFile))
                {
                    Console.WriteLine("Unpacked file not found, aborting!");
                    return;
                }

                bool success = ProcessUPDFile(unpackedFile, outputDir, shouldExtract);

                // The temporary unpacked file is deleted whether processing succeeded or failed.
                File.Delete(unpackedFile);
                    
                if (!success)
                {
                    Console.WriteLine("Failed to process UPD file, aborting!");
                    return;
                }
            }
            else if (Path.GetExtension(inputfile).ToLower() == ".upd")
            {
                bool success = ProcessUPDFile(inputfile, outputDir, shouldExtract);

                if (!success)
                {
                    Console.WriteLine("Failed to process UPD file, aborting!");
                    return;
                }
            }
            else
            {
                Console.WriteLine("Input file requires .udc or .upd extension, aborting!");
                return;
            }

            Console.WriteLine();
            Console.WriteLine("Done.");
        }
    }
}
