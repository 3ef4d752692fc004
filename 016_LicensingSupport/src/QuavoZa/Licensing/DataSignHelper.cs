/*
 * Checks a signature on a byte array, or decrypts it, by running a license validator under that
 * validator's shared lock. Decryption hands back the static decrypted buffer, which is reset to
 * empty first, so it stays empty unless it is assigned while Execute runs.
 */
using System.Security.Cryptography;
using LicenseTypes;
using ObfuscationTools;
using LicenseCore;
namespace QuavoZa.Licensing;

[Obfuscation(StripAfterObfuscation = true, Exclude = true, ApplyToMembers = true)]
internal class DataSignHelper
{
	internal static byte[] decrypted;

	public DataSignHelper()
	{
		ModuleInitializer.Initialize();
	}

	static DataSignHelper()
	{
		ModuleInitializer.Initialize();
		decrypted = new byte[0];
	}

	public static bool VerifySignature(byte[] v)
	{
		lock (LicenseValidator.SyncLock)
		{
			// A non-null result counts as valid. This call differs from DecryptData's only in its
			// last two flags.
			if (new LicenseValidator().Execute(null, typeof(LicenseData), null, true, false, false, false, "", "", v, false, true, false) != null)
			{
				return true;
			}
			return false;
		}
	}

	public static byte[] DecryptData(byte[] v)
	{
		// Clearing the buffer first keeps an earlier call's output from being returned.
		decrypted = new byte[0];
		lock (LicenseValidator.SyncLock)
		{
			_ = new LicenseValidator().Execute(null, typeof(LicenseData), null, true, false, false, false, "", "", v, false, false, true);
		}
		return decrypted;
	}
}
