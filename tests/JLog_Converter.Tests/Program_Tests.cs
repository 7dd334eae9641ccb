/*
 * Tests the converter end to end by starting the built jlog_converter.dll in its own dotnet
 * process and checking its exit code, printed text and the CSV it writes. xUnit creates a new
 * class instance for each test, so each test gets a fresh temporary folder from the field
 * initializer, and Dispose removes that folder afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace JLog_Converter.Tests
{
    public class Program_Tests : IDisposable
    {
        /// <summary>
        /// Directory.CreateTempSubdirectory makes a new, uniquely named folder under the system
        /// temp path, with names starting "jlog_".
        /// </summary>
        private readonly string work_folder = Directory.CreateTempSubdirectory("jlog_").FullName;

        //-----------------------------------------------------------------------------
        // Name:    Dispose
        // Purpose: Remove the files that a test wrote.
        //-----------------------------------------------------------------------------
        public void Dispose()
        {
            // The recursive flag is needed because the folder still holds the .jlog and .csv
            // files; without it Delete throws on a non-empty folder.
            Directory.Delete(work_folder, true);
        }

        //-----------------------------------------------------------------------------
        // Name:    run_converter
        // Purpose: Run the built converter as its users do, in a process of its own,
        //          and return its exit code with what it printed. It runs under a
        //          locale whose decimal separator is a comma, which must not change
        //          how numbers are read or written.
        //-----------------------------------------------------------------------------
        private static (int exit_code, string output, string error) run_converter(params string[] args)
        {
            ProcessStartInfo start_info = new ProcessStartInfo("dotnet");
            start_info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "jlog_converter.dll"));
            foreach (string arg in args)
            {
                start_info.ArgumentList.Add(arg);
            }
            // On Unix systems .NET takes the current culture from LC_ALL, so the child process
            // formats numbers with a comma decimal separator.
            start_info.Environment["LC_ALL"] = "de_DE.UTF-8";
            start_info.RedirectStandardOutput = true;
            start_info.RedirectStandardError = true;

            using Process process = Process.Start(start_info);
            // Both streams are read to the end before WaitForExit, because waiting first could
            // stall if the child fills a redirected pipe.
            string output = process.StandardOutput.ReadToEnd();
            string error = process.StandardError.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output, error);
        }

        //-----------------------------------------------------------------------------
        // Name:    write_jlog
        // Purpose: Write a .jlog file of the given lines into this test's folder.
        //-----------------------------------------------------------------------------
        private string write_jlog(params string[] lines)
        {
            // Every call writes the same file name, so a second call overwrites the first, and the
            // default-name test relies on "log" to expect log.csv.
            string filename = Path.Combine(work_folder, "log.jlog");
            File.WriteAllLines(filename, lines);
            return filename;
        }

        [Fact]
        public void converts_to_the_named_csv()
        {
            // Times come from the M lines: 1000 becomes 0, 1500 becomes 0.5 and 2250 becomes 1.25,
            // so the first M time is the zero point. The "S speed" line has no value and adds no
            // sample.
            string input_filename = write_jlog(
                "M 01-02-00001 1000",
                "S rpm 1500",
                "S speed",
                "S speed 20.5",
                "M 03-04-00002 1500",
                "S rpm 900",
                "M 01-02-00001 2250",
                "S rpm 1600");
            string output_filename = Path.Combine(work_folder, "out.csv");

            (int exit_code, _, string error) = run_converter(input_filename, output_filename);

            Assert.Equal(0, exit_code);
            Assert.Equal("", error);
            // Each id-signal pair gets a Time, value and empty column, in order of first
            // appearance. Shorter series leave blank cells, and the file ends with one all-empty
            // row.
            Assert.Equal(new[]
            {
                "Time,01-02-00001-rpm,,Time,01-02-00001-speed,,Time,03-04-00002-rpm,,",
                "0,1500,,0,20.5,,0.5,900,,",
                "1.25,1600,,,,,,,,",
                ",,,,,,,,,"
            }, File.ReadAllLines(output_filename));
        }

        [Fact]
        public void converts_to_the_source_name_with_a_csv_extension()
        {
            string input_filename = write_jlog("M 01-02-00001 1000", "S rpm 1500");

            (int exit_code, _, _) = run_converter(input_filename);

            Assert.Equal(0, exit_code);
            // With one series the rows have three columns, ending with the all-empty row.
            Assert.Equal(new[] { "Time,01-02-00001-rpm,,", "0,1500,,", ",,," },
                File.ReadAllLines(Path.Combine(work_folder, "log.csv")));
        }

        /// <summary>
        /// The empty InlineData passes no arguments, and the other passes three, one more than the
        /// usage line allows.
        /// </summary>
        [Theory]
        [InlineData()]
        [InlineData("a.jlog", "b.csv", "c")]
        public void shows_usage_for_a_wrong_argument_count(params string[] args)
        {
            (int exit_code, string output, _) = run_converter(args);

            Assert.Equal(2, exit_code);
            Assert.Contains("jlog_converter.exe SOURCE_FILE [DESTINATION_FILE]", output);
        }

        [Theory]
        [InlineData(false, "missing.jlog")]
        [InlineData(true, "not_a_number")]
        public void reports_an_input_it_cannot_read_or_parse(bool write_input, string reason)
        {
            // With false, the path names a file that is never written. With true, the sample value
            // is not a number. In both cases the reason text must appear in the error output.
            string input_filename = write_input
                ? write_jlog("M 01-02-00001 1000", "S rpm " + reason)
                : Path.Combine(work_folder, reason);

            (int exit_code, _, string error) = run_converter(input_filename);

            Assert.Equal(2, exit_code);
            Assert.StartsWith("Sorry - JLOG converter encountered a problem.", error);
            Assert.Contains(reason, error);
        }
    }
}
