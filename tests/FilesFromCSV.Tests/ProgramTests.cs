/*
 * Runs the built FilesFromCSV program end to end. Each test writes a CSV and a template into a
 * temporary folder, starts the program through dotnet with option arguments, and then checks the
 * captured standard output and the files in the output folder. The constructor creates the folder
 * and its out subfolder, and Dispose removes it. Write must run before Run, because the program
 * reads people.csv and letter.txt relative to its working directory. Placeholders are written
 * either as a field name like %name% or as a 1-based field index like %1%.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

namespace FilesFromCSV.Tests
{
    // Each test runs the built program as its own process (Program keeps its options in static
    // fields) in a fresh folder holding people.csv, letter.txt and the output folder out.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own randomly named
        /// folder.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public ProgramTests()
        {
            Directory.CreateDirectory(Path.Combine(dir, "out"));
        }

        public void Dispose()
        {
            // Recursive delete also removes the generated files and any extra folder such as rows.
            Directory.Delete(dir, true);
        }

        void Write(string csv, string template)
        {
            File.WriteAllText(Path.Combine(dir, "people.csv"), csv);
            File.WriteAllText(Path.Combine(dir, "letter.txt"), template);
        }

        string Run(params string[] args)
        {
            // The working directory is the test folder, so relative arguments like people.csv and
            // out resolve there; only standard output is captured.
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardOutput = true };
            // The program assembly is looked up beside the test assembly.
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "FilesFromCSV.dll"));
            foreach (string arg in args)
                start.ArgumentList.Add(arg);
            using (Process process = Process.Start(start))
            {
                // Output is read to the end before waiting, so a full pipe cannot block the child
                // process.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        string Read(string name)
        {
            return File.ReadAllText(Path.Combine(dir, name));
        }

        [Fact]
        public void NoArgumentsPrintsTheOptions()
        {
            string output = Run();
            foreach (string option in new[] { "-HDR=", "-D=", "-csv=", "-template=", "-filenamefield=", "-outpath=", "-ext=" })
                Assert.Contains(option, output);
            // The only entry is the out folder made by the constructor, so a run without arguments
            // creates nothing.
            Assert.Single(Directory.GetFileSystemEntries(dir, "*", SearchOption.AllDirectories));
        }

        [Fact]
        public void HeaderNamesFilesAfterTheField()
        {
            // The short record "Nice" has no name field; the run goes on to Bob.
            Write("city;name\n\"Paris\";Alice\nNice\n'Rome';Bob\n", "Dear %name% in %1%");
            string output = Run("-csv=people.csv", "-template=letter.txt", "-filenamefield=name", "-outpath=out");
            // %1% is the first field, city; the double quotes around Paris and the single quotes
            // around Rome are both stripped.
            Assert.Equal("Dear Alice in Paris", Read("out/Alice.txt"));
            Assert.Equal("Dear Bob in Rome", Read("out/Bob.txt"));
            // Nice still yields a file, so out holds three files and three records are counted.
            Assert.Equal(3, Directory.GetFiles(Path.Combine(dir, "out")).Length);
            Assert.Contains("-Records:3" + Environment.NewLine, output);
        }

        [Fact]
        public void FileNamesFromIndexOrRowNumber()
        {
            Write("name;city\nAlice;Paris\nBob;Rome\n", "%1%");
            // A number selects the column by 1-based position, here city; the trailing slash in
            // -outpath is accepted.
            Run("-csv=people.csv", "-template=letter.txt", "-filenamefield=2", "-outpath=out/");
            Assert.Equal("Alice", Read("out/Paris.txt"));
            Assert.Equal("Bob", Read("out/Rome.txt"));

            Directory.CreateDirectory(Path.Combine(dir, "rows"));
            // Without -filenamefield, files are numbered by data row from 1; the header line is
            // not counted.
            string output = Run("-csv=people.csv", "-template=letter.txt", "-outpath=rows");
            Assert.Contains("There is no -filenamefield parameter specified", output);
            Assert.Equal("Alice", Read("rows/1.txt"));
            Assert.Equal("Bob", Read("rows/2.txt"));
        }

        [Fact]
        public void WithoutHeaderEveryLineIsARecord()
        {
            Write("Alice,Paris\nBob,Rome\n", "%name% %1% %2%");
            // With -HDR=NO the first line is data, so there are no field names and %name% stays
            // literal.
            string output = Run("-HDR=NO", "-D=,", "-ext=.html", "-csv=people.csv", "-template=letter.txt", "-outpath=out");
            Assert.Equal("%name% Alice Paris", Read("out/1.html"));
            Assert.Equal("%name% Bob Rome", Read("out/2.html"));
            Assert.Contains("-Records:2" + Environment.NewLine, output);
        }

        [Fact]
        public void OutputKeepsTheTemplatesEncoding()
        {
            Write("name\nAlice\n", "");
            // Rewrites the template as UTF-16 little-endian with a byte order mark.
            File.WriteAllText(Path.Combine(dir, "letter.txt"), "Dear %name%", Encoding.Unicode);
            Run("-csv=people.csv", "-template=letter.txt", "-filenamefield=name", "-outpath=out");
            byte[] bytes = File.ReadAllBytes(Path.Combine(dir, "out/Alice.txt"));
            // FF FE is the UTF-16 little-endian byte order mark, which the output must repeat.
            Assert.Equal(new byte[] { 0xFF, 0xFE }, bytes[..2]);
            Assert.Equal("Dear Alice", Encoding.Unicode.GetString(bytes, 2, bytes.Length - 2));
        }

        [Fact]
        public void MissingOutputFolderIsRefused()
        {
            Write("name\nAlice\n", "%name%");
            string output = Run("-csv=people.csv", "-template=letter.txt", "-filenamefield=name", "-outpath=missing");
            Assert.Contains("Path missing doesn't exist", output);
            // Only out, people.csv and letter.txt exist, so the run wrote nothing.
            Assert.Equal(3, Directory.GetFileSystemEntries(dir, "*", SearchOption.AllDirectories).Length);
        }

        [Fact]
        public void NameOutsideTheFolderIsRefused()
        {
            Write("name\n../evil\nBob\n", "%name%");
            string output = Run("-csv=people.csv", "-template=letter.txt", "-filenamefield=name", "-outpath=out");
            Assert.Contains("is outside of", output);
            // ../evil would resolve to evil.txt in the test folder itself; that record is skipped
            // and Bob is still written.
            Assert.False(File.Exists(Path.Combine(dir, "evil.txt")));
            Assert.Equal("Bob", Read("out/Bob.txt"));
        }

        [Fact]
        public void TakenNameIsReportedAndOverwritten()
        {
            Write("name;city\nAlice;Paris\nAlice;Rome\n", "%city%");
            string output = Run("-csv=people.csv", "-template=letter.txt", "-filenamefield=name", "-outpath=out");
            // A repeated file name is reported, and the later record's content replaces the
            // earlier one.
            Assert.Contains("Index nicht eindeutig", output);
            Assert.Equal("Rome", Read("out/Alice.txt"));
        }
    }
}
