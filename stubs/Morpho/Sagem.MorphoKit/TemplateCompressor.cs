// Morpho SDK stand-in (see TemplateFormat.cs). The SDK's compression is not rebuilt: the template is
// fitted into the requested size, cut or padded with zeros.
using System;

namespace Sagem.MorphoKit
{
    public class TemplateCompressor
    {
        public byte[] Compress(byte[] template, int size)
        {
            if (template == null || size <= 0)
                return null;
            byte[] compressed = new byte[size];
            Array.Copy(template, compressed, Math.Min(size, template.Length));
            return compressed;
        }
    }
}
