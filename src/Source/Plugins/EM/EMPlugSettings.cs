/*
 * Holds the plugin's configuration, which is read from and written to XML through the shared
 * static Serializer, with defaults set in the constructor. Clone makes a copy, and Set overwrites
 * every settable property from another instance in place. PrefixLength counts how many hex nibbles
 * the Prefix occupies. EMPlugin.Validate adds that count to FieldLength to check that both fit in
 * the 10-nibble card buffer.
 */
namespace Plugins.EM
{
    using System;
    using System.Xml.Serialization;

    using BLM;

    public class EMPlugSettings
    {
        public bool DemoMode { get; set; }

        public bool Enabled { get; set; }

        public int COMPort { get; set; }

        public string CardType { get; set; }

        public int WaitForPrinterReadySecs { get; set; }

        public int WaitForCardReadySecs { get; set; }

        public string FieldName { get; set; }

        public int FieldLength { get; set; }

        public EMFieldDataType FieldDataType { get; set; }

        public UInt64? Prefix { get; set; }

        public EMPlugSettings()
        {
            this.Enabled = false;
            this.COMPort = 1;
            // CardType is kept as the string form of a FargoCardType value. Validate later parses
            // it back and rejects any text that does not parse.
            this.CardType = default(FargoCardType).ToString();
            this.WaitForPrinterReadySecs = 1;
            this.WaitForCardReadySecs = 1;
            this.FieldLength = 10;
            this.FieldDataType = EMFieldDataType.HEX;
            // A Prefix of 0 still counts as one nibble in PrefixLength, so with this default
            // FieldLength can be at most 9.
            this.Prefix = 0;
        }

        public static XmlSerializer Serializer = new XmlSerializer(typeof(EMPlugSettings));

        public EMPlugSettings Clone()
        {
            // Every property is a value type, a nullable value type or an immutable string, so the
            // shallow copy shares no mutable state with the original.
            return (EMPlugSettings)this.MemberwiseClone();
        }

        public void Set(EMPlugSettings settings)
        {
            this.DemoMode = settings.DemoMode;
            this.Enabled = settings.Enabled;
            this.COMPort = settings.COMPort;
            this.CardType = settings.CardType;
            this.WaitForPrinterReadySecs = settings.WaitForPrinterReadySecs;
            this.WaitForCardReadySecs = settings.WaitForCardReadySecs;
            this.FieldName = settings.FieldName;
            this.FieldLength = settings.FieldLength;
            this.FieldDataType = settings.FieldDataType;
            this.Prefix = settings.Prefix;
        }

        /// <summary>
        /// Gives 0 for a null Prefix and 1 for zero. Otherwise it gives the position of the highest
        /// nonzero nibble plus one. For example, 0x1A0 has nibbles 0, A and 1 from the bottom, so
        /// its length is 3.
        /// </summary>
        public int PrefixLength
        {
            get
            {
                if (!this.Prefix.HasValue)
                {
                    return 0;
                }
                var value = this.Prefix.Value;
                if (value == 0)
                {
                    return 1;
                }
                var length = 0;
                // Only the eight low nibbles (bits 0 to 31) are inspected, because the mask is a
                // 32-bit value shifted by at most 28.
                for (int i = 0; i < 8; i++)
                {
                    var mask = 0xFu << i * 4;
                    var currentNibble = (byte)((value & mask) >> i * 4);
                    if (currentNibble == 0)
                    {
                        continue;
                    }
                    length = i + 1;
                }

                return length;
            }
        }
    }
}
