/*
 * Encodes a database value onto an EM card held in a printer. Encode builds a 5-byte key with
 * BuildKey, waits for the printer, and moves the card to the station named by CardType. It then
 * opens the EM controller's port, polls until the card is ready, writes the key, reads it back and
 * compares the result. Settings are validated in the constructor and stored as XML next to the
 * project file. DemoMode replaces both the printer and the EM controllers with simulations.
 * Progress goes through Message to both the log and the print report.
 */
namespace Plugins.EM
{
    using System;
    using System.IO;
    using System.Text;
    using System.Threading;

    using global::Common;

    using BLM;
    using Plugins.Common;

    using log4net;

    public class EMPlugin
    {
        private IPrinterController printerController;

        private EMPlugSettings settings;

        private IPrintReport printReport;

        /// <summary>
        /// Card key capacity in hex nibbles. Ten nibbles pack into 5 bytes, which is the size of
        /// the key built by BuildKey and of the buffer read back in Encode.
        /// </summary>
        public const int BUFFER_SIZE_NIBBLES = 10;

        public EMPlugin(EMPlugSettings settings, string printerName, IPrintReport printReport)
        {
            // Validation runs before anything is stored, so bad settings throw before a printer
            // controller is created.
            Validate(settings);

            this.settings = settings;
            this.printerController = this.CreatePrinterController(printerName);
            this.printReport = printReport;
        }

        /// <summary>
        /// For a project file named job.prj, this gives job.emplug.xml in the same directory.
        /// </summary>
        public static string GetSettingsFilePath(string projectFilePath)
        {
            var projectDirectory = Path.GetDirectoryName(projectFilePath);
            var projectName = Path.GetFileNameWithoutExtension(projectFilePath);
            var emPlugSettingsFileName = projectName + ".emplug.xml";
            return Path.Combine(projectDirectory, emPlugSettingsFileName);
        }

        public static void SaveSettings(string projectFilePath, EMPlugSettings settings)
        {
            var settingsFile = GetSettingsFilePath(projectFilePath);
            using (var writer = File.CreateText(settingsFile))
            {
                EMPlugSettings.Serializer.Serialize(writer, settings);
            }
        }

        public static EMPlugSettings LoadSettings(string projectFilePath)
        {
            var settingsFile = GetSettingsFilePath(projectFilePath);
            // A missing file yields null rather than default settings, so callers must handle that
            // case themselves.
            if (!File.Exists(settingsFile))
            {
                return null;
            }

            using (var reader = File.OpenText(settingsFile))
            {
                return (EMPlugSettings)EMPlugSettings.Serializer.Deserialize(reader);
            }
        }

        /// <summary>
        /// Any exception from Enum.Parse, for a null, empty or unknown name, is swallowed and
        /// reported as false. The name match is case-sensitive.
        /// </summary>
        private static bool TryParseEnum<T>(string value, out T res)
        {
            res = default(T);
            try
            {
                res = (T)Enum.Parse(typeof(T), value);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static void Validate(EMPlugSettings config)
        {
            FargoCardType cardType;
            if (!TryParseEnum(config.CardType, out cardType))
            {
                throw new Exception("Invalid EMPlugSettings.CardType value: " + config.CardType);
            }

            if (config.COMPort < 1)
            {
                throw new Exception("Invalid EMPlugSettings.COMPort value: " + config.COMPort);
            }

            if (config.WaitForPrinterReadySecs < 0)
            {
                throw new Exception("Invalid EMPlugSettings.WaitForPrinterReadySecs value: " + config.WaitForPrinterReadySecs);
            }

            if (config.WaitForCardReadySecs < 0)
            {
                throw new Exception("Invalid EMPlugSettings.WaitForCardReadySecs value: " + config.WaitForCardReadySecs);
            }

            if (String.IsNullOrEmpty(config.FieldName))
            {
                throw new Exception("Empty EMPlugSettings.FieldName");
            }

            if (config.FieldLength < 1 || config.FieldLength > BUFFER_SIZE_NIBBLES)
            {
                throw new Exception("Invalid EMPlugSettings.FieldLength value " + config.FieldLength + ". Must be between 1 and " + BUFFER_SIZE_NIBBLES);
            }

            // Example: FieldLength 10 with the default Prefix 0 (PrefixLength 1) totals 11 and is
            // rejected. A null Prefix has length 0 and allows all 10 nibbles.
            if (config.FieldLength + config.PrefixLength > BUFFER_SIZE_NIBBLES)
            {
                throw new Exception("Total field length and prefix length must be less or equal to " + BUFFER_SIZE_NIBBLES);
            }
        }

        public void Message(string message)
        {
            this.Logger.Debug(message);
            this.printReport.Message(message);
        }

        public void Encode(object key)
        {
            IEMController controller = null;
            // These flags record how far the sequence got, so the catch and finally blocks undo
            // only the steps that actually ran.
            bool moveExecuted = false;
            bool openPortExecuted = false;
            try
            {
                this.Message("Converting database value to EM card representation");
                var bytes = this.BuildKey(key);
                this.Message("    The following bytes will be written to EM card: " + this.BytesToString(bytes));

                this.Message("Waiting for printer to become ready");
                this.WaitForPrinterReady();
                this.Message("    Printer is ready");

                this.Message("Moving printer to station: " + this.settings.CardType);
                var station = this.printerController.CardTypeNameToStation(this.settings.CardType);
                this.printerController.MoveToStation(station);
                moveExecuted = true;
                this.Message("    Move completed");

                controller = this.CreateEMController();
                this.Message("Openning COM port " + this.settings.COMPort);
                controller.OpenPort(this.settings.COMPort);
                openPortExecuted = true;
                this.Message("    Port opened");

                this.Message("Wait for card to become ready");
                this.WaitForCardReady(controller);
                this.Message("    Card is ready");

                this.Message("Writing data to card: " + this.BytesToString(bytes));
                controller.Write(bytes);
                this.Message("    Write comepleted");

                this.Message("Verify written data");
                this.Message("    Expected is: " + this.BytesToString(bytes));
                // 10 / 2 + 10 % 2 = 5 bytes, the same rounding NibbleArray uses, so actual matches
                // the key length.
                var actual = new byte[BUFFER_SIZE_NIBBLES / 2 + BUFFER_SIZE_NIBBLES % 2];
                controller.Read(actual);
                this.Message("    Actual is: " + this.BytesToString(actual));

                if (!this.Verify(bytes, actual))
                {
                    this.Message("    Verification failed");
                    throw new Exception("Verification failed");
                }
                this.Message("    Verify completed");
            }
            catch (Exception)
            {
                // The card is ejected only if it was already moved to the station. The bare throw
                // then rethrows the original exception with its stack trace.
                if (moveExecuted)
                {
                    this.Message("Ejecting card");
                    this.printerController.Eject();
                    this.Message("    Eject completed");
                }
                throw;
            }
            finally
            {
                // Errors from closing the port are swallowed, so they neither replace an exception
                // already in flight nor fail an encode that succeeded.
                try
                {
                    if (openPortExecuted)
                    {
                        this.Message("Closing port");
                        controller.ClosePort();
                        this.Message("    Close port completed");
                    }
                }
                catch (Exception)
                {
                    // ignored
                }
            }
        }

        /// <summary>
        /// Writes each byte as two uppercase hex digits, high nibble first. For example, {0x0A,
        /// 0x3F} becomes "0A3F".
        /// </summary>
        private string BytesToString(byte[] bytes)
        {
            StringBuilder sb = new StringBuilder();
            foreach (byte b in bytes)
            {
                sb.Append(((b & 0xF0) >> 4).ToString("X"));
                sb.Append((b & 0x0F).ToString("X"));
            }
            return sb.ToString();
        }

        private IEMController CreateEMController()
        {
            if (this.settings.DemoMode)
            {
                return new EMControllerDemo();
            }
            else
            {
                return new EMController();
            }
        }

        /// <summary>
        /// Polls every 500 ms. Readiness is checked before the timeout, so even with
        /// WaitForCardReadySecs 0 the card is polled at least once. This method throws a plain
        /// Exception, not the TimeoutException used for the printer.
        /// </summary>
        private void WaitForCardReady(IEMController controller)
        {
            var started = DateTime.Now;
            while (true)
            {
                if (this.IsCardReady(controller))
                {
                    this.Message("Card is ready");
                    return;
                }

                if (DateTime.Now - started > TimeSpan.FromSeconds(this.settings.WaitForCardReadySecs))
                {
                    this.Message("Timeout while waiting for card to become ready");
                    throw new Exception("Timeout while waiting for card to become ready");
                }

                this.Message("Card is not ready. Waiting a bit");
                Thread.Sleep(500);
            }
        }

        /// <summary>
        /// Compares only expected.Length positions, so actual must be at least as long as expected.
        /// </summary>
        private bool Verify(byte[] expected, byte[] actual)
        {
            for (int i = 0; i < expected.Length; i++)
            {
                if (expected[i] != actual[i])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Turns the database value into the card bytes. Strings are parsed as decimal or hex
        /// according to FieldDataType, and other types go through Convert.ToUInt64. The key then
        /// fills the low nibbles and the prefix fills the rest.
        /// </summary>
        private byte[] BuildKey(object keyFromDB)
        {
            UInt64 key;

            if (keyFromDB is String)
            {
                if (this.settings.FieldDataType == EMFieldDataType.DEC)
                {
                    key = Convert.ToUInt64((string)keyFromDB, 10);
                }
                else if (this.settings.FieldDataType == EMFieldDataType.HEX)
                {
                    key = Convert.ToUInt64((string)keyFromDB, 16);
                }
                else
                {
                    throw new Exception("Unexpected EMFieldType: " + this.settings.FieldDataType);
                }
            }
            else
            {
                key = Convert.ToUInt64(keyFromDB);
            }

            // The comparison is done in double. With FieldLength 4 the limit is 16^4 = 65536, so
            // the key must be at most 0xFFFF.
            if (key >= Math.Pow(16, this.settings.FieldLength))
            {
                throw new Exception("Key is too big and cannot be written into only " + this.settings.FieldLength + " HEX characters");
            }

            var result = new NibbleArray(BUFFER_SIZE_NIBBLES);

            // Example: FieldLength 4, key 0xABCD and Prefix 0x12. The key is written as nibbles D,
            // C, B, A. The prefix is then padded to the remaining 6 nibbles as 2, 1, 0, 0, 0, 0.
            // This gives the bytes CD AB 12 00 00.
            result.Write(key, this.settings.FieldLength);

            if (this.settings.Prefix.HasValue)
            {
                result.Write(this.settings.Prefix.Value, BUFFER_SIZE_NIBBLES - this.settings.FieldLength);
            }

            var arr = result.GetBytes();
            // Reversing puts the most significant byte first, so the example above becomes 00 00
            // 12 AB CD and the prefix is read ahead of the key.
            Array.Reverse(arr);
            return arr;
        }

        private bool IsCardReady(IEMController controller)
        {
            // This is a scratch buffer whose contents are discarded; only the success flag is
            // used.
            var bytes = new byte[50];
            return controller.TryRead(bytes);
        }

        public ILog Logger
        {
            get
            {
                return global::Common.Logger.Instance;
            }
        }

        private void WaitForPrinterReady()
        {
            this.Message("Waiting for printer ready");
            var started = DateTime.Now;
            while (true)
            {
                if (this.printerController.IsReady())
                {
                    this.Message("Printer is ready");
                    break;
                }

                // Unlike the card wait, this uses >= and throws a TimeoutException. The printer is
                // still checked at least once before any timeout.
                if (DateTime.Now - started >= TimeSpan.FromSeconds(this.settings.WaitForPrinterReadySecs))
                {
                    this.Message("Timeout while waiting for printer to become ready");
                    throw new TimeoutException("Timeout while waiting for printer to become ready");
                }

                this.Message("Waiting for printer to become ready");
                Thread.Sleep(500);
            }
        }

        /// <summary>
        /// DemoMode selects the simulated printer, matching the choice CreateEMController makes for
        /// the card device.
        /// </summary>
        private IPrinterController CreatePrinterController(string printerName)
        {
            if (this.settings.DemoMode)
            {
                return new PrinterControllerDemo();
            }
            else
            {
                return new PrinterControllerOnFargoSDK(printerName);
            }
        }
    }
}
