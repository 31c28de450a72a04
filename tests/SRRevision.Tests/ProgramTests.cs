/*
 * Tests SRRevision.exe end to end by building a throwaway tree under the temp folder, writing a
 * project file and sometimes a header, and then invoking the program's entry point from a chosen
 * working directory. Each test instance gets its own root from the constructor, and Dispose
 * removes it afterwards. Run swaps the current directory and Console.Out for one invocation and
 * restores them, returning the captured console text. The tests then check that text together with
 * the header's contents, attributes or last write time.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace SRRevision.Tests
{
    /// <summary>
    /// Runs SRRevision.exe through its entry point in a source tree of its own. The tests share the
    /// current directory and Console.Out, so they all stay in this one class and run one at a time.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        const string Define = "#define SR_PROJECT_REVISION ";
        const string Prefix = "\0\x0001\0>\0\0\0\x0015SRSource/_SRSource.pj ";
        /// <summary>
        /// A new Guid per instance gives each test a fresh root, so files left by one test can't
        /// affect another.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "SRRevision.Tests." + Guid.NewGuid().ToString("N"));
        readonly string utilities, project, header;

        public ProgramTests()
        {
            utilities = Path.Combine(root, "tools", "Utilities");
            project = Path.Combine(root, "source", "SRSource", "_SRSource.pj");
            header = Path.Combine(root, "source", "LibraryPrm", "SRRevision_prv.h");
            Directory.CreateDirectory(utilities);
            // Only the folders are created, not the project file, so a test that writes no project
            // sees it as absent.
            Directory.CreateDirectory(Path.GetDirectoryName(project));
            Directory.CreateDirectory(Path.GetDirectoryName(header));
        }

        public void Dispose()
        {
            // One test leaves the header read-only, and a recursive delete fails on read-only
            // files, so the attribute is cleared first.
            if (File.Exists(header)) File.SetAttributes(header, FileAttributes.Normal);
            Directory.Delete(root, true);
        }

        /// <summary>
        /// Concatenates the fixed Prefix, the version, afterVersion (a lone NUL by default) and the
        /// project path ending in NUL. Record("2.3", "\0\n") therefore puts a newline inside the
        /// record.
        /// </summary>
        static string Record(string version, string afterVersion = "\0")
        {
            return Prefix + version + afterVersion + "SRSource/_SRSource.pj\0";
        }

        string Run(string directory)
        {
            string oldDirectory = Directory.GetCurrentDirectory();
            TextWriter oldOut = Console.Out;
            StringWriter output = new StringWriter();
            try
            {
                // Restoring both settings in finally means a throwing entry point can't leave
                // later tests in the wrong folder or writing to a dead writer.
                Directory.SetCurrentDirectory(directory);
                Console.SetOut(output);
                // The entry point is given an empty argument array, so the program's behaviour
                // depends only on the working directory.
                Assembly.Load("SRRevision").EntryPoint.Invoke(null, new object[] { new string[0] });
            }
            finally
            {
                Console.SetOut(oldOut);
                Directory.SetCurrentDirectory(oldDirectory);
            }
            return output.ToString();
        }

        [Fact]
        public void NewHeaderIsWrittenWhole()
        {
            File.WriteAllText(project, "first line\n" + Record("1.12") + "\nlast line\n");
            Assert.Contains("SRSource version 1.12", Run(utilities));
            AssertWholeHeader("1.12");

            // A header without the define is regenerated whole.
            File.WriteAllText(header, "// stale\n");
            Run(utilities);
            AssertWholeHeader("1.12");
        }

        void AssertWholeHeader(string version)
        {
            string[] lines = File.ReadAllLines(header);
            // A generated header has 19 lines, with the include guard at index 13, the define at
            // 16 and the closing endif at 18.
            Assert.Equal(19, lines.Length);
            Assert.Equal("#ifndef SRREVISION_PRV_H_", lines[13]);
            Assert.Equal(Define + "\"" + version + "\"", lines[16]);
            Assert.Equal("#endif //SRREVISION_PRV_H_", lines[18]);
        }

        [Fact]
        public void RecordSplitByNewlineIsRead()
        {
            File.WriteAllText(project, Record("2.3", "\0\n") + "\n");

            Assert.Contains("SRSource version 2.3", Run(utilities));
            AssertWholeHeader("2.3");
        }

        [Fact]
        public void ChangedVersionReplacesOnlyTheDefineAndSameVersionWritesNothing()
        {
            File.WriteAllText(project, Record("1.12"));
            File.WriteAllLines(header, new[] { "// kept", Define + "\"1.11\"", "#endif // kept" });
            // Making the header read-only checks that the program still updates a read-only
            // header.
            File.SetAttributes(header, FileAttributes.ReadOnly);

            Run(utilities);
            Assert.Equal(new[] { "// kept", Define + "\"1.12\"", "#endif // kept" }, File.ReadAllLines(header));

            // The header is stamped with a fixed past time, so an unchanged time after the next
            // run shows that nothing was written when the version stayed the same.
            DateTime written = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            File.SetLastWriteTimeUtc(header, written);
            Run(utilities);
            Assert.Equal(written, File.GetLastWriteTimeUtc(header));
        }

        [Fact]
        public void MissingOrBadVersionIsReportedAndWritten()
        {
            // No project file exists yet here, so the version is reported as not found.
            Assert.Contains("SRSource version not found", Run(utilities));
            Assert.Contains(Define + "\"not found\"", File.ReadAllLines(header));

            File.WriteAllText(project, Record("1.1a"));
            Assert.Contains("SRSource version not build", Run(utilities));
            Assert.Contains(Define + "\"not build\"", File.ReadAllLines(header));
        }

        [Fact]
        public void RecordWithoutItsEndingCountsAsMissing()
        {
            // The prefix and version appear, but the project path that should end the record is
            // missing.
            File.WriteAllText(project, Prefix + "1.12\0\nend\n");

            Assert.Contains("SRSource version not found", Run(utilities));
        }

        [Fact]
        public void MissingLibraryPrmFolderReportsAWriteError()
        {
            File.WriteAllText(project, Record("1.12"));
            Directory.Delete(Path.GetDirectoryName(header));

            Assert.Contains("Error writing the SRRevision_prv.h file!!!!", Run(utilities));
        }

        [Fact]
        public void OtherFolderIsRefused()
        {
            File.WriteAllText(project, Record("1.12"));

            // Running from tools instead of tools\Utilities is refused before any header is
            // created.
            Assert.Contains("requires to be located under \\tools\\Utilities", Run(Path.Combine(root, "tools")));
            Assert.False(File.Exists(header));
        }
    }
}
