// Morpho SDK stand-in (see TemplateFormat.cs). The SDK's format conversion is not rebuilt: the
// template comes back unchanged.
namespace Sagem.MorphoKit
{
    public class Converter
    {
        public byte[] Convert(byte[] template, TemplateFormat from, int fingerIndex, TemplateFormat to)
        {
            return (byte[])template.Clone();
        }
    }
}
