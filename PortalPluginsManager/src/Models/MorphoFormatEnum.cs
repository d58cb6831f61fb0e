/*
 * Template formats numbered from CFV at zero to PKLITE at eight, including ANSI 378 and ISO
 * 19794-2 variants.
 */
namespace PortalPluginsManager.Models
{
    public enum MorphoFormatEnum
    {
        PKLITE = 8,
        PK_FVP = 7,
        ISO_19794_2_Card_Format_Compact_Size = 6,
        ISO_19794_2_Card_Format_Normal_Size = 5,
        ANSI_378 = 3,
        ISO_19794_2_FMR = 4,
        PKCOMPV2 = 2,
        PKMAT = 1,
        CFV = 0
    }
}
