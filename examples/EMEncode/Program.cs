/*
 * Runs one encoding batch from the command line and turns the outcome into an exit code. It
 * returns 2 for wrong usage. It returns 1 for missing or invalid settings, a missing column or any
 * failed record. It returns 0 when every record encodes or the plug-in is disabled. When no
 * settings exist, defaults are saved so the next run has a file to edit. The header must name the
 * settings' FieldName, and a key that fails does not stop the batch.
 */
namespace EMEncode
{
    using System;
    using System.IO;

    using Plugins.Common;
    using Plugins.EM;

    // Plays the host's part: loads the plug-in settings of a project file and encodes one card
    // for each record of a CSV file, whose first line names the columns.
    public class Program
    {
        /// <summary>
        /// Sends each plug-in progress message to standard output as its own line.
        /// </summary>
        private class ConsoleReport : IPrintReport
        {
            public void Message(string message)
            {
                Console.WriteLine(message);
            }
        }

        public static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("Usage: EMEncode <project file> <printer name> <records.csv>");
                return 2;
            }

            var settingsFile = EMPlugin.GetSettingsFilePath(args[0]);
            var settings = EMPlugin.LoadSettings(args[0]);
            if (settings == null)
            {
                EMPlugin.SaveSettings(args[0], new EMPlugSettings());
                Console.Error.WriteLine("No settings: the defaults are written to " + settingsFile + ". Edit them and run again.");
                return 1;
            }

            if (!settings.Enabled)
            {
                Console.WriteLine("The EM plug-in is disabled in " + settingsFile + ". Nothing is encoded.");
                return 0;
            }

            EMPlugin plugin;
            try
            {
                // The constructor throws on invalid settings, so the error is reported against the
                // settings file.
                plugin = new EMPlugin(settings, args[1], new ConsoleReport());
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Error in " + settingsFile + ": " + e.Message);
                return 1;
            }

            var lines = File.ReadAllLines(args[2]);
            var column = Array.IndexOf(lines[0].Split(','), settings.FieldName);
            if (column < 0)
            {
                Console.Error.WriteLine("Error: " + args[2] + " has no column " + settings.FieldName);
                return 1;
            }

            var failed = 0;
            // Starts at 1 to skip the header line.
            for (int i = 1; i < lines.Length; i++)
            {
                var value = lines[i].Split(',')[column];
                try
                {
                    plugin.Encode(value);
                    Console.WriteLine(value + ": OK");
                }
                catch (Exception e)
                {
                    failed++;
                    Console.WriteLine(value + ": " + e.Message);
                }
            }

            return failed == 0 ? 0 : 1;
        }
    }
}
