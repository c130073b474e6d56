/*
 * Packs a sequence of 4-bit values into bytes, low nibble first. cursor is the byte being filled,
 * and cursorSub says whether its low half (0) or high half (1) comes next. Each Write call appends
 * after the previous one, and GetBytes returns a copy of the buffer.
 */
namespace Plugins.EM
{
    using System;

    public class NibbleArray
    {
        private byte[] bytes;

        private int cursor = 0;

        private int cursorSub = 0;

        public NibbleArray(int size)
        {
            // The size in nibbles is rounded up to whole bytes: 10 gives 5 bytes and 5 gives 3.
            this.bytes = new byte[size / 2 + size % 2];
        }

        public void Write(ulong value, int length)
        {
            if (!(this.cursor < this.bytes.Length))
            {
                throw new Exception("Cannot write beyond buffer initial size");
            }

            const int nibble = 4;

            for (int i = 0; i < length; i++)
            {
                byte nibbleValue;
                if (i > 16)
                {
                    nibbleValue = 0;
                }
                else
                {
                    var mask = 0xFUL << (i * nibble);
                    // Nibble i of value is taken from bits 4i to 4i+3. Once i passes the value's
                    // highest set nibble this yields 0, which pads the field with zeros.
                    nibbleValue = (byte)((value & mask) >> i * nibble);
                }

                // Writing a low half overwrites the whole byte and clears any stale high bits; a
                // high half is then ORed in on top.
                if (this.cursorSub == 0)
                {
                    this.bytes[this.cursor] = nibbleValue;
                }
                else
                {
                    this.bytes[this.cursor] = (byte)(this.bytes[this.cursor] | (nibbleValue << nibble));
                }

                if (++this.cursorSub == 2)
                {
                    this.cursor++;
                    this.cursorSub = 0;
                }
            }
        }

        public byte[] GetBytes()
        {
            return (byte[])bytes.Clone();
        }

        /// <summary>
        /// Gives the number of bytes touched, counting a half-filled byte. For example, after 3
        /// nibbles cursor is 1 and cursorSub is 1, so Position is 2.
        /// </summary>
        public int Position
        {
            get
            {
                var addition = this.cursorSub == 0 ? 0 : 1;
                return this.cursor + addition;
            }
        }
    }
}
