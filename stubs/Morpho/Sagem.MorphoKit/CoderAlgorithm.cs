// Morpho SDK stand-in (see TemplateFormat.cs). The numbers match MorphoCoderAlgorithmEnum.
namespace Sagem.MorphoKit
{
    public enum CoderAlgorithm
    {
        V6 = 0,
        V9 = 1,
        V10 = 2,
        EmbeddedCoder = 3
    }
}
