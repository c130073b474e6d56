/*
 * Three card types whose names match members of the printer's Station enum.
 */
namespace BLM
{
    public enum FargoCardType
    {
        Prox,
        iCLASS,
        MIFARE
    }
}
