using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace JLog_Converter
{
    internal struct Time_Entry_T
    {
        public ulong timestamp;
        public float value;
    }

    internal struct Signal_T
    {
        public String name;
        public List<Time_Entry_T> entries;
    }

    class Program
    {
        private static List<Signal_T> signal_list;

        static int Main(string[] args)
        {
            try
            {
                // Check if we have enough arguments.
                if (args.Length < 1 || args.Length > 2)
                {
                    output_help_text();
                    // Usage errors exit with the same code, 2, as conversion failures;
                    // Environment.Exit ends the process, so the catch below is not reached.
                    Environment.Exit(2);
                }
                string input_filename = args[0];
                string output_filename;

                // If no destination filename was provided, we shall derive one from the source filename.
                if (args.Length == 2)
                {
                    output_filename = args[1];
                }
                else
                {
                    output_filename = Path.ChangeExtension(input_filename, ".csv");
                }

                parse_jlog_file(input_filename);

                output_csv_file(output_filename);
                    
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Sorry - JLOG converter encountered a problem. Hopefully the text below will give some clues as to what the problem is:");
                Console.Error.WriteLine(e.Message);
                // Files that cannot be opened and numbers that fail to parse both throw and end up
                // here.
                Environment.Exit(2);        // Signify failure.
            }
            return 0;   // Success!
        }

        //-----------------------------------------------------------------------------
        // Name:    parse_jlog_file
        // Purpose: Process a JLOG file and populate a list of time/value pairs for
        //          each signal in it.
        //-----------------------------------------------------------------------------
        private static void parse_jlog_file(String filename)
        {
            // Open source file for processing.
            StreamReader input_file = new StreamReader(filename);

            // Create storage for signals to be read.
            signal_list = new List<Signal_T>();

            // Process file line by line.
            String line;
            // Signal lines before any module record get this name as their prefix and a time of 0.
            String current_module = "XX-XX-XXXXX";
            UInt64 timestamp = 0;
            // Zero here means no module record has been read yet.
            UInt64 start_timestamp = 0;
            String[] sub_strings;
            // Fields must be separated by single spaces; a doubled space yields extra empty fields
            // and the line is skipped.
            while ((line = input_file.ReadLine()) != null)
            {
                // Split up the line into its component parts.
                sub_strings = line.Split(new char[]{' '});

                // For now we will ignore any lines that aren't three words long.
                if (sub_strings.Length != 3)
                    continue;

                // Do we have a module?
                if (sub_strings[0].Equals("M"))
                {
                    // First record will have timestamp 0 by definition.
                    if (start_timestamp == 0)
                    {
                        timestamp = 0;
                        start_timestamp = UInt64.Parse(sub_strings[2]);
                    }
                    else
                    {
                        // Times are offsets from the first module record's raw value; e.g. a start
                        // of 5000 and a record of 7500 gives 2500.
                        timestamp = UInt64.Parse(sub_strings[2]) - start_timestamp;
                    }
                    // Every signal line that follows takes this module's name and time until the
                    // next module record.
                    current_module = sub_strings[1];
                    continue;
                }

                // Do we have a signal?
                if (sub_strings[0].Equals("S"))
                {
                    // Create signal name from current module.
                    String signal_name = current_module + "-" + sub_strings[1];

                    // Get signal value.
                    float signal_value = float.Parse(sub_strings[2], CultureInfo.InvariantCulture);

                    // Look to see if we already have a record for our signal.
                    int i;
                    // Signals keep the order in which they first appear, which sets the column
                    // order in the CSV.
                    for (i = 0; i < signal_list.Count; i++)
                    {
                        if (signal_list[i].name.Equals(signal_name))
                            break;
                    }

                    // If not, add one.
                    if (i == signal_list.Count)
                    {
                        // The new signal is appended at the end, so i now indexes it.
                        Signal_T new_signal = new Signal_T();
                        new_signal.name = signal_name;
                        new_signal.entries = new List<Time_Entry_T>();
                        signal_list.Add(new_signal);
                    }

                    // Add new time-entry to the selected one.
                    Time_Entry_T te = new Time_Entry_T();
                    te.timestamp = timestamp;
                    te.value = signal_value;
                    // Signal_T is a struct, so the indexer returns a copy, but entries refers to
                    // the same list, so the add still reaches the stored signal.
                    signal_list[i].entries.Add(te);
                }
            }
        }

        //-----------------------------------------------------------------------------
        // Name:    output_csv_file
        // Purpose: Use our signal_list to write a csv file that we can use to display
        //          data collected from the vehicle.
        //-----------------------------------------------------------------------------
        private static void output_csv_file(String filename)
        {
            // Open target file.
            StreamWriter output_file = new StreamWriter(filename);

            // Queue header row.
            String header_row = "";
            foreach (Signal_T s in signal_list)
            {
                // Each signal occupies three columns: its time, its value and a blank spacer, e.g.
                // "Time,A,,Time,B,,".
                header_row = header_row + "Time," + s.name + ",,";
            }
            output_file.WriteLine(header_row);

            // Queue signal rows.
            bool rows_remaining = true;
            int index = 0;
            // Row n holds the n-th entry of every signal, so rows line up by entry count rather
            // than by time.
            while (rows_remaining)
            {
                rows_remaining = false;
                String signal_row = "";
                foreach (Signal_T s in signal_list)
                {
                    if (index < s.entries.Count)
                    {
                        // Offsets are divided by 1000 for output, so 2500 is written as 2.5.
                        signal_row = signal_row + (((float)s.entries[index].timestamp) / 1000).ToString(CultureInfo.InvariantCulture);
                        signal_row = signal_row + ",";
                        signal_row = signal_row + s.entries[index].value.ToString(CultureInfo.InvariantCulture);
                        signal_row = signal_row + ",,";
                        
                        rows_remaining = true;
                    }
                    else
                    {
                        // A signal with no entry at this index still fills its three columns, so
                        // later signals stay under their own headers.
                        signal_row = signal_row + ",,,";
                    }
                }
                output_file.WriteLine(signal_row);

                index++;
            }
            output_file.Close();
        }

        //-----------------------------------------------------------------------------
        // Name:    output_help_text
        // Purpose: If no arguments were provided, this function explains how to use
        //          the tool.
        //-----------------------------------------------------------------------------
        private static void output_help_text()
        {
            Console.WriteLine("JLOG data converter by J. Doe. (C)2015 Example Ltd");
            Console.WriteLine("  Version 1.1");
            Console.WriteLine("");
            Console.WriteLine("  USAGE:");
            Console.WriteLine("    jlog_converter.exe SOURCE_FILE [DESTINATION_FILE]");
            Console.WriteLine("");
            Console.WriteLine("  SYNOPSIS:");
            Console.WriteLine("    JLOG converter is a tool used to convert the .jlog files that are");
            Console.WriteLine("    produced by the DVT's J1939 logging tool, into .csv files that can be");
            Console.WriteLine("    processed and displayed by the vehicle interface log viewer spreadsheet.");
            Console.WriteLine("");
            Console.WriteLine("    To use, invoke this command with the name of the .jlog file to process.");
            Console.WriteLine("    A optional destination filename can be provided. If not, the output file");
            Console.WriteLine("    will have the same name as the input file, but with the filename");
            Console.WriteLine("    extension changed to .csv.");
            Console.WriteLine("");
        }
    }
}
