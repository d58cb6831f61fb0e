// Stand-in for the Morpho fingerprint SDK (Sagem.MorphoKit): only the members the Portal Plugins
// Manager calls. The numbers match MorphoFormatEnum, so the program casts between the two.
namespace Sagem.MorphoKit
{
    public enum TemplateFormat
    {
        CFV = 0,
        PKMAT = 1,
        PKCOMPV2 = 2,
        ANSI_378 = 3,
        ISO_19794_2_FMR = 4,
        ISO_19794_2_Card_Format_Normal_Size = 5,
        ISO_19794_2_Card_Format_Compact_Size = 6,
        PK_FVP = 7,
        PKLITE = 8,
        PK_COMP = 9,
        Pk2008 = 10,
        Minex = 11
    }
}
