/*
 * Coder algorithm choices, from V6 at zero through EmbeddedCoder at three.
 */
namespace PortalPluginsManager.Models
{
    public enum MorphoCoderAlgorithmEnum
    {
        EmbeddedCoder = 3,
        V10 = 2,
        V6 = 0,
        V9 = 1
    }
}
