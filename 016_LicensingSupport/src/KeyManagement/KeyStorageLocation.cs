using System.Reflection;

namespace KeyManagement
{
    /// <summary>
    /// Declaration order fixes the numeric values 0, 1 and 2, so reordering changes stored values.
    /// </summary>
    enum KeyStorageLocation
    {
        [Obfuscation(Exclude = true, StripAfterObfuscation = false)]
        Inbuilt,
        [Obfuscation(Exclude = true, StripAfterObfuscation = false)]
        ExternalAssembly,
        [Obfuscation(Exclude = true, StripAfterObfuscation = false)]
        HDD
    }
}
