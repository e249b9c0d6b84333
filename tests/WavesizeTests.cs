/*
 * Runs the built Wavesize program end to end and checks what it leaves behind. Each test makes
 * files of a chosen size and age under a data folder in its own temporary working directory. It
 * then launches the program through dotnet with command-line arguments and asserts which files
 * survive and what Waveship.LOG says. The constructor builds the folder tree and Dispose removes
 * it, so tests share no files.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Wavesize.Tests
{
    // Each test runs the built program as a user does, in a fresh working directory, on files it
    // makes there, then reads what is left and that directory's Waveship.LOG.
    public class WavesizeTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new class instance for every test, so each test gets its own directory.
        /// Run makes it the program's working directory, which is where Log looks for Waveship.LOG.
        /// </summary>
        readonly string work = Directory.CreateTempSubdirectory("wavesize").FullName;
        readonly string data;

        public WavesizeTests()
        {
            data = Directory.CreateDirectory(Path.Combine(work, "data")).FullName;
        }

        public void Dispose()
        {
            Directory.Delete(work, true);
        }

        /// <summary>
        /// The name may include a subfolder, which is why the parent directory is created first.
        /// The file is filled with size zero bytes and its write time is set daysAgo days back; for
        /// example, daysAgo 4 gives a file last written four days ago.
        /// </summary>
        string MakeFile(string name, int size, double daysAgo = 0)
        {
            string file = Path.Combine(data, name);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllBytes(file, new byte[size]);
            File.SetLastWriteTime(file, DateTime.Now.AddDays(-daysAgo));
            return file;
        }

        string Run(params string[] args)
        {
            var start = new ProcessStartInfo("dotnet")
            {
                WorkingDirectory = work,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            // The program assembly is taken from the test output folder and started as an argument
            // to dotnet.
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Wavesize.dll"));
            foreach (string arg in args)
            {
                start.ArgumentList.Add(arg);
            }
            using Process process = Process.Start(start);
            // The help path waits for Enter, so one blank line is sent and input is closed,
            // leaving nothing further to wait on.
            process.StandardInput.WriteLine();
            process.StandardInput.Close();
            // Output is read to the end before waiting, so a full pipe cannot stall the child; a
            // run over 60 seconds fails the test.
            string output = process.StandardOutput.ReadToEnd();
            Assert.True(process.WaitForExit(60000));
            return output;
        }

        string Log => File.ReadAllText(Path.Combine(work, "Waveship.LOG"));

        [Fact]
        public void SizeDeletesLargerFilesInSubfoldersAndLogsTheirNames()
        {
            string big = MakeFile("big.bin", 2000);
            string small = MakeFile("small.bin", 1000);
            string subBig = MakeFile(Path.Combine("sub", "big2.bin"), 1500);
            string subSmall = MakeFile(Path.Combine("sub", "small2.bin"), 10);

            // 1KB means 1000 bytes and TRUE includes subfolders, so the 2000 and 1500 byte files
            // go while the 1000 byte file stays, since only larger files are deleted. Each folder
            // gets its own total in the log.
            Run("1KB", data, "TRUE");

            Assert.False(File.Exists(big));
            Assert.False(File.Exists(subBig));
            Assert.True(File.Exists(small));
            Assert.True(File.Exists(subSmall));
            Assert.Contains("    big.bin deleted.\r\n", Log);
            Assert.Contains("    big2.bin deleted.\r\n", Log);
            Assert.Contains("Total bytes deleted: 2000\r\n", Log);
            Assert.Contains("Total bytes deleted: 1500\r\n", Log);
        }

        [Fact]
        public void FolderCapDeletesOldestFilesFirst()
        {
            string[] files = new string[4];
            for (int i = 0; i < 4; i++)
            {
                // f0 is four days old and f3 one day old. The four 400 byte files total 1600;
                // removing f0 leaves 1200, still over 1000, and removing f1 leaves 800.
                files[i] = MakeFile("f" + i + ".bin", 400, 4 - i);
            }

            Run("T1000", data, "FALSE");

            Assert.False(File.Exists(files[0]));
            Assert.False(File.Exists(files[1]));
            Assert.True(File.Exists(files[2]));
            Assert.True(File.Exists(files[3]));
        }

        [Theory]
        [InlineData("D5", true)]
        [InlineData("D30000", false)]
        public void AgeDeletesOnlyFilesOlderThanTheDayCount(string days, bool oldDeleted)
        {
            // D5 deletes the ten-day-old file; D30000 reaches no file.
            string old = MakeFile("old.bin", 10, 10);
            string recent = MakeFile("recent.bin", 10, 1);

            Run(days, data, "FALSE");

            Assert.Equal(oldDeleted, !File.Exists(old));
            Assert.True(File.Exists(recent));
        }

        [Fact]
        public void NoArgumentsPrintsHelpAndEndsAfterEnter()
        {
            string output = Run();

            Assert.Contains("Welcome to Wavesize Help", output);
            Assert.Contains("Usage: WAVESIZE n \"PATH\" SubDirs", output);
            Assert.Contains("or: WAVESIZE Dm \"Path\" SubDirs", output);
            Assert.Contains("or: WAVESIZE Ts \"Path\" SubDirs", output);
        }

        [Fact]
        public void MistakesDeleteNothing()
        {
            string big = MakeFile("big.bin", 2000);

            // Without the third argument the command does nothing.
            Run("1KB", data);
            Assert.True(File.Exists(big));

            // A limit whose number does not parse runs no command.
            foreach (string typo in new[] { "d5", "1KiB", "T1KiB" })
            {
                Run(typo, data, "FALSE");
                Assert.True(File.Exists(big));
            }

            // A path that does not exist deletes nothing and writes an exception line to the log.
            Run("1KB", Path.Combine(work, "missing"), "FALSE");
            Assert.True(File.Exists(big));
            Assert.Contains("Exception detected", Log);
        }

        [Theory]
        [InlineData("1000")]
        [InlineData("1KB")]
        [InlineData("1kb")]
        [InlineData("0.001MB")]
        [InlineData("0.000001GB")]
        [InlineData("T1000")]
        [InlineData("T1KB")]
        [InlineData("T1kb")]
        [InlineData("T0.001MB")]
        [InlineData("T0.000001GB")]
        public void UnitsAreDecimalAndCaseInsensitive(string limit)
        {
            // Over 1000 bytes alone, and the oldest: both forms delete it and keep the other.
            string over = MakeFile("over.bin", 1001, 2);
            // Under T1000 the two files total 2000 bytes. Removing the older one leaves 999, which
            // fits the cap.
            string under = MakeFile("under.bin", 999, 1);

            // 0.000001GB must come to 1000 bytes, so GB here is 10^9 bytes.
            Run(limit, data, "FALSE");

            Assert.False(File.Exists(over));
            Assert.True(File.Exists(under));
        }

        [Theory]
        [InlineData("1KB")]
        [InlineData("T1KB")]
        [InlineData("D5")]
        public void FalseLeavesSubfoldersAlone(string command)
        {
            string top = MakeFile("top.bin", 2000, 10);
            string nested = MakeFile(Path.Combine("sub", "nested.bin"), 2000, 10);

            // The nested file is large and old enough to match all three commands, so only FALSE
            // keeps it.
            Run(command, data, "FALSE");

            Assert.False(File.Exists(top));
            Assert.True(File.Exists(nested));
        }

        [Theory]
        [InlineData("1KB")]
        [InlineData("T1KB")]
        [InlineData("D5")]
        public void ReadOnlyFilesAreKeptAndLogged(string command)
        {
            string locked = MakeFile("locked.bin", 2000, 10);
            // The file matches every command, so only its read-only flag can keep it.
            new FileInfo(locked).IsReadOnly = true;

            Run(command, data, "FALSE");

            Assert.True(File.Exists(locked));
            Assert.Contains("    locked.bin cannot be deleted because it is read only.\r\n", Log);
        }

        [Fact]
        public void EachRunStartsAFreshLog()
        {
            // The log is seeded first, so the check below fails if the run appends instead of
            // starting over.
            File.WriteAllText(Path.Combine(work, "Waveship.LOG"), "earlier run\r\n");
            MakeFile("small.bin", 10);

            Run("1KB", data, "FALSE");

            Assert.DoesNotContain("earlier run", Log);
            // The header shows the limit already converted to bytes.
            Assert.Contains("- FileSize - Delete files with size > 1000", Log);
        }
    }
}
