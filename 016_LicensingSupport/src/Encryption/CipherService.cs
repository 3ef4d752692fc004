namespace Encryption
{
    class CipherService
    {
        /// <summary>
        /// Builds a new cipher on every call, so no cipher state carries over between calls.
        /// Calling this never runs the constructor.
        /// </summary>
        public static byte[] ApplyCipher(string key, byte[] data)
        {
            LicensingSupport.KeyedLicenseProvider.KeyedCipher cipher = new LicensingSupport.KeyedLicenseProvider.KeyedCipher(key);
            return cipher.Transform(data);
        }

        public CipherService()
        {
            TextHelper.Initialize();
        }
    }
}
