/*
 * Tests the UdcExtract program end to end by calling its entry point in-process and checking the
 * text it prints and the files it writes. xUnit makes a new instance for each test, so every test
 * gets its own temporary directory, which the constructor creates and Dispose removes. Upd builds
 * UPD archives in memory. WriteSample writes one with two known entries, WriteSampleUdc packs that
 * into a cabinet with the external gcab tool, and AssertExtracted compares both entries byte for
 * byte. The cabinet tests also need 7z at /usr/bin/7z or a stubs directory on PATH.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Xunit;

namespace UdcExtract.Tests
{
    // One class, so that tests which capture Console or change PATH never run in parallel.
    public class ProgramTests : IDisposable
    {
        static readonly byte[] Level1 = Encoding.ASCII.GetBytes("level one");
        /// <summary>
        /// Upd stores 0xFF as 0x00 because the byte cast wraps, so this entry checks that the
        /// program undoes the plus-one with the same wraparound.
        /// </summary>
        static readonly byte[] Raw = { 0x00, 0x01, 0x7F, 0xFE, 0xFF };

        readonly string work = Path.Combine(Path.GetTempPath(), "udcextract-" + Guid.NewGuid().ToString("N"));

        public ProgramTests()
        {
            Directory.CreateDirectory(work);
        }

        public void Dispose()
        {
            // Deleting recursively also removes any output directories that tests extracted into.
            Directory.Delete(work, true);
        }

        // Starts the program through its own entry point and returns what it printed.
        static string Run(params string[] args)
        {
            // Console.Out is swapped so the program's output can be captured, and the finally
            // block restores it even if the entry point throws.
            TextWriter saved = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                // Main takes a single string[] parameter, so args is wrapped in an object[]. Any
                // exception thrown by Main comes back wrapped in TargetInvocationException.
                Assembly.Load("UdcExtract").EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                Console.SetOut(saved);
            }
            return output.ToString();
        }

        // Writes a UPD file: header, then each name, size and bytes stored plus one.
        static byte[] Upd(short version, params (string name, byte[] data)[] files)
        {
            MemoryStream stream = new MemoryStream();
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                // The header takes 32 bytes: four ASCII bytes, a two-byte version, a two-byte
                // entry count and 24 zero bytes, all little-endian.
                writer.Write(Encoding.ASCII.GetBytes("UPD1"));
                writer.Write(version);
                writer.Write((short)files.Length);
                writer.Write(new byte[24]);
                foreach (var file in files)
                {
                    // Each name ends in a NUL byte, followed by a four-byte length.
                    writer.Write(Encoding.ASCII.GetBytes(file.name + "\0"));
                    writer.Write(file.data.Length);
                    // The int sum is cast back to byte, so 0xFF wraps to 0x00.
                    writer.Write(file.data.Select(b => (byte)(b + 1)).ToArray());
                }
            }
            // MemoryStream.ToArray still works after the writer has closed the stream.
            return stream.ToArray();
        }

        string WriteSample(string name)
        {
            string path = Path.Combine(work, name);
            File.WriteAllBytes(path, Upd(1, ("data/level1.dat", Level1), ("raw.bin", Raw)));
            return path;
        }

        // Packs a UPD file named without extension into a single-file cabinet <name>.udc.
        string WriteSampleUdc()
        {
            string name = "udctest" + Guid.NewGuid().ToString("N");
            WriteSample(name);
            // -c creates the cabinet and -n stores the bare file name, without its directory.
            using (Process gcab = Process.Start(new ProcessStartInfo("gcab", $"-c -n {name}.udc {name}") { WorkingDirectory = work }))
            {
                gcab.WaitForExit();
            }
            // Only the cabinet is left, so extraction has to recreate the UPD file itself.
            File.Delete(Path.Combine(work, name));
            return Path.Combine(work, name + ".udc");
        }

        void AssertExtracted(string dir)
        {
            Assert.Equal(Level1, File.ReadAllBytes(Path.Combine(dir, "data", "level1.dat")));
            Assert.Equal(Raw, File.ReadAllBytes(Path.Combine(dir, "raw.bin")));
        }

        [Fact]
        public void NoArgumentsPrintsUsage()
        {
            Assert.Contains("Usage: UdcExtract <filename>", Run());
        }

        [Fact]
        public void ExtractsUpdIntoDir()
        {
            string dir = Path.Combine(work, "out");
            string output = Run(WriteSample("sample.upd"), "-dir=" + dir);
            AssertExtracted(dir);
            Assert.Contains("Done.", output);
        }

        [Fact]
        public void ListPrintsNamesAndSizesAndWritesNothing()
        {
            string dir = Path.Combine(work, "out");
            string output = Run(WriteSample("sample.upd"), "-list", "-dir=" + dir);
            Assert.Contains("* data/level1.dat (9 bytes)", output);
            Assert.Contains("* raw.bin (5 bytes)", output);
            Assert.False(Directory.Exists(dir));
        }

        [Fact]
        public void ExtractsUdcThrough7zip()
        {
            string udc = WriteSampleUdc();
            string dir = Path.Combine(work, "out");
            Run(udc, "-7z=/usr/bin/7z", "-dir=" + dir);
            AssertExtracted(dir);
            // Expects the program's temporary UPD, named after the cabinet without its extension,
            // to have been removed.
            Assert.False(File.Exists(Path.GetTempPath() + Path.GetFileNameWithoutExtension(udc)));
        }

        [Fact]
        public void ExtractsUdcThroughExpandWhen7zipIsNotFound()
        {
            string stubs = AppContext.BaseDirectory;
            // Walks up from the test binaries until an ancestor holds a stubs directory.
            while (!Directory.Exists(Path.Combine(stubs, "stubs")))
            {
                stubs = Path.GetDirectoryName(stubs);
            }
            string path = Environment.GetEnvironmentVariable("PATH");
            // Putting the stubs first on PATH means they are found before any system tool of the
            // same name.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(stubs, "stubs") + Path.PathSeparator + path);
            try
            {
                string udc = WriteSampleUdc();
                string dir = Path.Combine(work, "out");
                // Pointing 7z at a file that does not exist forces the fallback path.
                string output = Run(udc, "-7z=" + Path.Combine(work, "no7z"), "-dir=" + dir);
                Assert.Contains("will try using EXPAND.EXE", output);
                AssertExtracted(dir);
                Assert.False(File.Exists(Path.GetTempPath() + Path.GetFileName(udc)));
            }
            finally
            {
                // PATH is process-wide, so it is restored even if an assertion fails.
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }

        [Fact]
        public void BadUpdFilesAreRefused()
        {
            byte[] good = Upd(1, ("a.bin", Raw));
            string path = Path.Combine(work, "bad.upd");
            string dir = "-dir=" + Path.Combine(work, "out");

            File.WriteAllBytes(path, Upd(2, ("a.bin", Raw)));
            Assert.Contains("UPD file missing header or wrong version.", Run(path, dir));

            // Expects the name containing ../ to be rejected before anything is written next to
            // the output directory.
            File.WriteAllBytes(path, Upd(1, ("../a.bin", Raw)));
            Assert.Contains("File name leaves the output directory.", Run(path, dir));
            Assert.False(File.Exists(Path.Combine(work, "a.bin")));

            // The good file is 32 + 6 + 4 + 5 = 47 bytes. Dropping the last byte cuts the entry's
            // data short.
            File.WriteAllBytes(path, good.Take(good.Length - 1).ToArray());
            Assert.Contains("Read failed.", Run(path, dir));

            // Keeping 34 bytes leaves the header plus "a." with no terminator, so the entry name
            // is incomplete.
            File.WriteAllBytes(path, good.Take(34).ToArray());
            string output = Run(path, dir);
            Assert.Contains("Corrupt or incomplete file.", output);
            Assert.Contains("Failed to process UPD file, aborting!", output);

            // One byte after the last declared entry should only produce a warning.
            File.WriteAllBytes(path, good.Concat(new byte[] { 1 }).ToArray());
            Assert.Contains("Warning: extra data detected.", Run(path, dir));
        }

        [Fact]
        public void BadArgumentsAreRefused()
        {
            string txt = Path.Combine(work, "sample.txt");
            // An archive with no entries is 32 bytes; only the .txt extension matters here.
            File.WriteAllBytes(txt, Upd(1));

            Assert.Contains("No input file specified, aborting!", Run("-list"));
            Assert.Contains("Input file not found, aborting!", Run(Path.Combine(work, "missing.upd")));
            Assert.Contains("Input file requires .udc or .upd extension, aborting!", Run(txt));
            // Adding -list means this unknown-flag check writes no files.
            Assert.Contains("Warning, unknown flag: -x", Run(WriteSample("sample.upd"), "-x", "-list"));
        }
    }
}
