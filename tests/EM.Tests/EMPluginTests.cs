/*
 * xUnit tests of EMPlugin, run through its static settings helpers and by encoding keys in demo
 * and non-demo mode. RecordingReport keeps every progress message, so a test can check which steps
 * ran and take the last verified ID. Settings builds enabled settings with a fixed field name and
 * a three-second card wait, and each test changes only what its case needs.
 */
namespace Plugins.EM.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    using Plugins.Common;

    using Xunit;

    public class EMPluginTests
    {
        private class RecordingReport : IPrintReport
        {
            public List<string> Messages = new List<string>();

            public void Message(string message)
            {
                this.Messages.Add(message);
            }

            public string ActualId
            {
                get
                {
                    // Takes the last verify line and drops its 15-character prefix, four spaces
                    // plus "Actual is: ". Last throws if no such line was reported.
                    return this.Messages.Last(m => m.StartsWith("    Actual is: ")).Substring(15);
                }
            }
        }

        private static EMPlugSettings Settings(bool demoMode, EMFieldDataType dataType, int fieldLength, ulong? prefix)
        {
            return new EMPlugSettings
            {
                DemoMode = demoMode,
                Enabled = true,
                FieldName = "CardID",
                WaitForCardReadySecs = 3,
                FieldDataType = dataType,
                FieldLength = fieldLength,
                Prefix = prefix
            };
        }

        /// <summary>
        /// Serializing both sides gives a whole-object comparison without relying on Equals.
        /// </summary>
        private static string ToXml(EMPlugSettings settings)
        {
            var writer = new StringWriter();
            EMPlugSettings.Serializer.Serialize(writer, settings);
            return writer.ToString();
        }

        [Fact]
        public void SettingsAreKeptBesideTheProjectFile()
        {
            // A new temp directory has no settings file, so the first load must return null.
            var dir = Directory.CreateTempSubdirectory().FullName;
            var project = Path.Combine(dir, "cards.sfproj");
            Assert.Null(EMPlugin.LoadSettings(project));

            var settings = Settings(true, EMFieldDataType.DEC, 6, 0x12);
            settings.CardType = "MIFARE";
            EMPlugin.SaveSettings(project, settings);
            // The settings file name comes from the project name: cards.sfproj gives
            // cards.emplug.xml in the same directory.
            Assert.True(File.Exists(Path.Combine(dir, "cards.emplug.xml")));

            var loaded = EMPlugin.LoadSettings(project);
            Assert.Equal(ToXml(settings), ToXml(loaded));
            var copy = new EMPlugSettings();
            // Clone followed by Set must reproduce the same XML, so the copy carries every
            // serialized property.
            copy.Set(loaded.Clone());
            Assert.Equal(ToXml(settings), ToXml(copy));
        }

        /// <summary>
        /// Each case makes one change to valid settings, and both Validate and the constructor must
        /// then throw. Prefix 0x100 is one past the largest byte value.
        /// </summary>
        [Theory]
        [InlineData("CardType", "Magnetic")]
        [InlineData("COMPort", 0)]
        [InlineData("WaitForPrinterReadySecs", -1)]
        [InlineData("WaitForCardReadySecs", -1)]
        [InlineData("FieldName", "")]
        [InlineData("FieldLength", 0)]
        [InlineData("FieldLength", 11)]
        [InlineData("FieldLength", 10)]
        [InlineData("Prefix", 0x100UL)]
        public void ValidateRejectsBadSettings(string property, object value)
        {
            var settings = Settings(true, EMFieldDataType.HEX, 8, 0);
            // Validating the untouched settings first proves the later throw comes from the single
            // change.
            EMPlugin.Validate(settings);
            typeof(EMPlugSettings).GetProperty(property).SetValue(settings, value);

            Assert.ThrowsAny<Exception>(() => EMPlugin.Validate(settings));
            Assert.ThrowsAny<Exception>(() => new EMPlugin(settings, "Fargo", new RecordingReport()));
        }

        /// <summary>
        /// Expected IDs are ten hex digits. For HEX, the prefix byte sits just above the
        /// FieldLength key digits: prefix AB and int 4660 (0x1234) at length 6 give 00AB001234. An
        /// int key counts by its value, not as the hex text "4660". DEC 4294967295 is 0xFFFFFFFF,
        /// padded to 00FFFFFFFF.
        /// </summary>
        [Theory]
        [InlineData(EMFieldDataType.HEX, 9, 0UL, "123456789", "0123456789")]
        [InlineData(EMFieldDataType.DEC, 10, null, "4294967295", "00FFFFFFFF")]
        [InlineData(EMFieldDataType.HEX, 6, 0xABUL, 4660, "00AB001234")]
        public void DemoEncodeWritesAndVerifiesTheId(EMFieldDataType dataType, int fieldLength, ulong? prefix, object key, string expectedId)
        {
            var report = new RecordingReport();
            new EMPlugin(Settings(true, dataType, fieldLength, prefix), "Fargo", report).Encode(key);

            Assert.Equal(expectedId, report.ActualId);
        }

        [Fact]
        public void EncodeOnPrinterAndEncoderWritesAndVerifiesTheId()
        {
            var report = new RecordingReport();
            new EMPlugin(Settings(false, EMFieldDataType.HEX, 8, 0x7F), "Fargo", report).Encode("89ABCDEF");

            Assert.Equal("7F89ABCDEF", report.ActualId);
            // The non-demo path must still end by closing the encoder port.
            Assert.Contains("    Close port completed", report.Messages);
        }

        [Fact]
        public void EncodeOfAKeyTooBigMovesNothing()
        {
            var report = new RecordingReport();
            var plugin = new EMPlugin(Settings(true, EMFieldDataType.HEX, 8, 0), "Fargo", report);

            // Nine hex digits exceed FieldLength 8, so the key is rejected before any move or
            // eject is reported.
            var error = Assert.ThrowsAny<Exception>(() => plugin.Encode("123456789"));
            Assert.StartsWith("Key is too big", error.Message);
            Assert.DoesNotContain(report.Messages, m => m.StartsWith("Moving") || m.StartsWith("Ejecting"));
        }

        [Fact]
        public void EncodeEjectsTheCardAndClosesThePortWhenTheCardNeverGetsReady()
        {
            var report = new RecordingReport();
            var settings = Settings(true, EMFieldDataType.HEX, 8, 0);
            // With a zero-second wait the card never becomes ready, and the test requires that the
            // card is still ejected and the port closed after the timeout.
            settings.WaitForCardReadySecs = 0;

            var error = Assert.ThrowsAny<Exception>(() => new EMPlugin(settings, "Fargo", report).Encode("1234"));
            Assert.StartsWith("Timeout while waiting for card", error.Message);
            Assert.Contains("    Eject completed", report.Messages);
            Assert.Contains("    Close port completed", report.Messages);
        }
    }
}
