/*
 * Whether the key field's text is read as decimal or hexadecimal digits.
 */
namespace Plugins.EM
{
    public enum EMFieldDataType
    {
        DEC,
        HEX
    }
}
