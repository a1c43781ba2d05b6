using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace tests
{
    // Each program runs as its user runs it: `dotnet NAME.dll ARGS` in a fresh folder, on files made here.
    public class ProgramTests
    {
        /// <summary>
        /// Seeded with 1, so the same draws in the same order give the same data on every run, and
        /// a failure can be repeated.
        /// </summary>
        static readonly Random random = new Random(1);

        static string newFolder()
        {
            // The GUID in "N" form, 32 hex digits without dashes, gives each call its own folder,
            // so no test sees another test's files.
            string dir = Path.Combine(Path.GetTempPath(), "mdtools-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        static byte[] randomBytes(int size)
        {
            byte[] data = new byte[size];
            random.NextBytes(data);
            return data;
        }

        // The rule that the converters undo: a 512-byte header, then in each 16 KiB block the odd bytes
        // of the plain binary followed by its even bytes.
        static byte[] interleave(byte[] plain, byte[] header)
        {
            // plain must be a whole number of 16 KiB blocks or the inner loop reads past its end;
            // header must be at most 512 bytes or CopyTo throws.
            byte[] data = new byte[512 + plain.Length];
            header.CopyTo(data, 0);
            for (int i = 0; i < plain.Length; i += 16384)
            {
                for (int j = 0; j < 8192; j++)
                {
                    // For i = 0 and j = 0, plain[1] goes to data[512] and plain[0] goes to
                    // data[8704], so each block's first half holds the odd bytes.
                    data[512 + i + j] = plain[i + j * 2 + 1];
                    data[512 + i + 8192 + j] = plain[i + j * 2];
                }
            }
            return data;
        }

        static string run(string dir, string command, params string[] args)
        {
            // Each string in args reaches the program as one argument, with no shell quoting.
            ProcessStartInfo info = new ProcessStartInfo(command, args);
            info.WorkingDirectory = dir;
            info.RedirectStandardInput = true;
            info.RedirectStandardOutput = true;
            Process process = Process.Start(info);
            // Closing input at once means a tool that waits for a key press reads end of input
            // instead of hanging the test.
            process.StandardInput.Close();
            // Output is read while the process runs, so a child that fills the pipe cannot block
            // while WaitForExit waits on it.
            System.Threading.Tasks.Task<string> output = process.StandardOutput.ReadToEndAsync();
            if (!process.WaitForExit(120000))
            {
                // The whole tree is killed, so a dotnet child under the run script or unshare does
                // not outlive the test.
                process.Kill(true);
                Assert.Fail(command + " did not end");
            }
            return output.Result;
        }

        static string runProgram(string dir, string name, params string[] args)
        {
            // The tool DLLs sit in the test's own output directory.
            return run(dir, "dotnet", new[] { Path.Combine(AppContext.BaseDirectory, name + ".dll") }.Concat(args).ToArray());
        }

        [Fact]
        public void Rom32xToBin_ConvertsTheNamedFile()
        {
            string dir = newFolder();
            // Two full blocks, because interleave only handles whole 16 KiB blocks; the tool is
            // expected to convert the file in place.
            byte[] plain = randomBytes(2 * 16384);
            File.WriteAllBytes(Path.Combine(dir, "GAME.32x"), interleave(plain, randomBytes(512)));

            runProgram(dir, "32x_to_bin", "GAME.32x");

            Assert.Equal(plain, File.ReadAllBytes(Path.Combine(dir, "GAME.32x")));
        }

        [Fact]
        public void Rom32xToBin_FolderModeConvertsOnlyFilesThatFit()
        {
            string dir = newFolder();
            byte[] plain = randomBytes(16384);
            // At 16484 bytes this file is not a 512-byte header plus whole 16 KiB blocks, so
            // folder mode must leave it as it is.
            byte[] other = randomBytes(16384 + 100);
            File.WriteAllBytes(Path.Combine(dir, "GAME.32x"), interleave(plain, randomBytes(512)));
            File.WriteAllBytes(Path.Combine(dir, "notes.txt"), other);

            string output = runProgram(dir, "32x_to_bin");

            Assert.Contains("converted files: 1", output);
            Assert.Equal(plain, File.ReadAllBytes(Path.Combine(dir, "GAME.32x")));
            Assert.Equal(other, File.ReadAllBytes(Path.Combine(dir, "notes.txt")));
        }

        [Fact]
        public void Fix64k_PadsShortFilesAndCutsLongOnes()
        {
            string dir = newFolder();
            byte[] short_data = randomBytes(1000);
            byte[] long_data = randomBytes(70000);
            File.WriteAllBytes(Path.Combine(dir, "short.bin"), short_data);
            File.WriteAllBytes(Path.Combine(dir, "long.bin"), long_data);

            // short.bin is named twice: the second pass must find it closed and leave it as it is.
            runProgram(dir, "64kfix", "short.bin", "short.bin", "long.bin");

            // 1000 bytes are padded with 64536 zero bytes up to 65536, and the 70000-byte file
            // keeps only its first 65536 bytes.
            Assert.Equal(short_data.Concat(new byte[65536 - 1000]), File.ReadAllBytes(Path.Combine(dir, "short.bin")));
            Assert.Equal(long_data.Take(65536), File.ReadAllBytes(Path.Combine(dir, "long.bin")));
        }

        [Fact]
        public void ToolForMajestic_KeepsTheOddBytes()
        {
            string dir = newFolder();
            File.WriteAllBytes(Path.Combine(dir, "DUMP"), new byte[] { 0, 1, 2, 3, 4, 5, 6, 7, 8 });

            runProgram(dir, "tool_for_majestic", "DUMP");

            // Odd positions 1, 3, 5 and 7 are kept, and the final byte 8, at an even position, is
            // dropped.
            Assert.Equal(new byte[] { 1, 3, 5, 7 }, File.ReadAllBytes(Path.Combine(dir, "DUMP_out.srm")));
        }

        [Fact]
        public void ToolForMajestic_WritesNothingWithoutAnArgument()
        {
            string dir = newFolder();

            runProgram(dir, "tool_for_majestic");

            Assert.Empty(Directory.GetFiles(dir));
        }

        [Fact]
        public void SmdBinConverter_ConvertsTheNamedFile()
        {
            string dir = newFolder();
            byte[] plain = randomBytes(2 * 16384);
            byte[] header = new byte[512];
            // The first header byte carries the block count, 2 here to match the two blocks of
            // plain.
            header[0] = 2;
            File.WriteAllBytes(Path.Combine(dir, "GAME.smd"), interleave(plain, header));

            string output = runProgram(dir, "smd_bin_converter", "GAME.smd");

            Assert.Contains("converted: GAME.smd", output);
            Assert.Equal(plain, File.ReadAllBytes(Path.Combine(dir, "GAME.smd")));
        }

        [Fact]
        public void SmdBinConverter_FolderModeLeavesFilesWhoseBlockCountDoesNotFit()
        {
            string dir = newFolder();
            byte[] plain = randomBytes(16384);
            byte[] header = new byte[512];
            header[0] = 1;
            File.WriteAllBytes(Path.Combine(dir, "GAME.smd"), interleave(plain, header));
            // WRONG.smd claims 2 blocks but holds only 1, so the converter must skip it.
            header[0] = 2;
            byte[] wrong_count = interleave(plain, header);
            File.WriteAllBytes(Path.Combine(dir, "WRONG.smd"), wrong_count);

            string output = runProgram(dir, "smd_bin_converter");

            Assert.Contains("converted files: 1", output);
            Assert.Equal(plain, File.ReadAllBytes(Path.Combine(dir, "GAME.smd")));
            Assert.Equal(wrong_count, File.ReadAllBytes(Path.Combine(dir, "WRONG.smd")));
        }

        [Fact]
        public void LinkAppLoader_NeedsAFile()
        {
            Assert.Contains("no file for upload", runProgram(newFolder(), "link_app_loader"));
        }

        static string repositoryRoot()
        {
            string dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "mdtools.slnx"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }

        // Through the stand-in of the link unit, which is the only serial port in the namespace of its run script.
        [Fact]
        public void LinkAppLoader_UploadsTheFileToRam()
        {
            string dir = newFolder();
            byte[] app = randomBytes(1000);
            File.WriteAllBytes(Path.Combine(dir, "APP.bin"), app);
            string loader = Path.Combine(AppContext.BaseDirectory, "link_app_loader.dll");

            string output = run(dir, Path.Combine(repositoryRoot(), "stubs", "linkunit", "run"), "ram.bin", "dotnet", loader, "APP.bin");

            Assert.Contains("OK: done", output);
            Assert.Equal(app.Concat(new byte[24]), File.ReadAllBytes(Path.Combine(dir, "ram.bin")));
        }

        [Fact]
        public void LinkAppLoader_ReportsAMissingUnit()
        {
            string dir = newFolder();
            File.WriteAllBytes(Path.Combine(dir, "APP.bin"), randomBytes(1000));
            string loader = Path.Combine(AppContext.BaseDirectory, "link_app_loader.dll");

            // No serial port at all: a private mount namespace with an empty /sys/class/tty.
            string output = run(dir, "unshare", "-m", "sh", "-c", "mount -t tmpfs tty /sys/class/tty && exec \"$@\"", "sh", "dotnet", loader, "APP.bin");

            Assert.Contains("ERROR: link unit not detected", output);
        }
    }
}
