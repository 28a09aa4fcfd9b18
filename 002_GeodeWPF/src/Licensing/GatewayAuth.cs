using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using GeodeWPF.Utils;

namespace GeodeWPF.Licensing
{
	public static class GatewayAuth
	{
		/// <summary>
		/// Name of the HTTP header that carries the token built by CreateToken.
		/// </summary>
		public const string AUTH_TOKEN_HTTP_HEADER_KEY = "DrameLia-GatewayAuth-Token";

		/// <summary>
		/// Gets the current time factor. This typically changes once per hour, meaning so does
		/// the value of the token until that time.
		/// </summary>
		public static ulong GetCurrentTimeFactor()
		{
			// Counts whole hours since 1970 in UTC, for example 1970-01-02 05:xx gives 29. The
			// token changes at each hour boundary.
			DateTime utc = DateTime.UtcNow;
			var currentBucket = new DateTime(utc.Year, utc.Month, utc.Day, utc.Hour, 0, 0);
			var ticksToHours = TimeSpan.TicksPerHour;
			var epoch = new DateTime(1970, 1, 1);
			var timeFactor = currentBucket.Subtract(epoch).Ticks / ticksToHours;
			return unchecked((ulong)timeFactor);
		}

		/// <summary>
		/// Creates an authorization token from licensing info using the given instruction stream writer.
		/// If left null it will not be written to.
		/// The token is scoped to the current time factor and will expire within an hour.
		/// </summary>
		/// <param name="licensingInfo"></param>
		/// <param name="instructionWriter"></param>
		public static string CreateToken(LicensingInfo licensingInfo, StreamWriter instructionWriter = null)
		{
			var timeFactor = GetCurrentTimeFactor();
			return CreateToken(licensingInfo, timeFactor, instructionWriter);
		}

		/// <summary>
		/// Creates an authorization token from licensing info using the given instruction stream writer.
		/// If left null it will not be written to.
		/// </summary>
		/// <param name="licensingInfo"></param>
		/// <param name="timeFactor">Determines how long the info in the token is valid for</param>
		/// <param name="instructionWriter"></param>
		public static string CreateToken(LicensingInfo licensingInfo, ulong timeFactor, StreamWriter instructionWriter = null)
		{
			if (licensingInfo == null)
				throw new ArgumentNullException("licensingInfo");

			// A version that parses as an integer is sent as a JSON number, and anything else as a
			// string. The locking code below follows the same rule.
			string versionNullToEmpty = licensingInfo.Version ?? "";
			var jsonVersion = Json.Create(versionNullToEmpty);
			int versionNumber;
			if (int.TryParse(versionNullToEmpty, out versionNumber))
				jsonVersion = Json.Create(versionNumber);

			string lockingCodeNullToEmpty = licensingInfo.LockingCode ?? "";
			var jsonLockingCode = Json.Create(lockingCodeNullToEmpty);
			int lockingCodeInt;
			if (int.TryParse(lockingCodeNullToEmpty, out lockingCodeInt))
				jsonLockingCode = Json.Create(lockingCodeInt);

			string productKey = licensingInfo.ProductKey ?? "";
			// Keeps only the text before the first '-'; "ab-cd" gives "ab". Split never returns an
			// empty array, so FirstOrDefault is not null here.
			string productKeyShort = productKey.Split('-').FirstOrDefault() ?? "";

			string product = licensingInfo.Product ?? "";
			string activationId = licensingInfo.ActivationId ?? "";
			string supportCode = licensingInfo.SupportCode ?? "";

			var innerJson = Json.Create(new Dictionary<string, Json>
			{
				{"product", Json.Create(product)},
				{"version", jsonVersion},
				{"pkshort", Json.Create(productKeyShort)},
				{"lockingcode", jsonLockingCode},
				{"aid", Json.Create(activationId) }
			}).ToCompactJsonString();

			// The key is the SHA-256 of the full product key, and the IV is the first 16 bytes of
			// SHA-256(support code + hour count). Both sides must derive them the same way.
			var key = CreateAes256KeyFromProductKey(productKey, instructionWriter);
			var iv = CreateAesIvFromSupportCode(supportCode, timeFactor, simplifiedImplementation: true, instructionWriter: instructionWriter);
			var encryptedBase64 = Convert.ToBase64String(Encryption.AesEncrypt(Encoding.UTF8.GetBytes(innerJson), key, iv));

			// The plain support code is the outer JSON key, so the receiver can find the license
			// before it decrypts the value.
			var outerJson = Json.Create(new Dictionary<string, Json>
			{
				{supportCode, Json.Create(encryptedBase64)}
			}).ToCompactJsonString();

			return Convert.ToBase64String(Encoding.UTF8.GetBytes(outerJson));
		}

		private static byte[] HashSha256(string str)
		{
			using (SHA256 sha256 = SHA256.Create())
			{
				byte[] inBytes = Encoding.UTF8.GetBytes(str);
				return sha256.ComputeHash(new MemoryStream(inBytes));
			}
		}

		private static byte[] ULongToBytes(ulong value)
		{
			byte[] hashBytes = BitConverter.GetBytes(value);
			// Forces little-endian byte order so the bytes are the same on every platform.
			if (!BitConverter.IsLittleEndian)
				Array.Reverse(hashBytes);
			return hashBytes;
		}

		private static string BytesToString(byte[] bytes)
		{
			return string.Join("", bytes.Select(s => s.ToString("x2")));
		}

		private static byte[] CreateAesIvFromSupportCodeSimplified(string supportCode, ulong timeFactor, StreamWriter instructionWriter = null)
		{
			var keySha256 = HashSha256(supportCode + timeFactor.ToString());
			return ArrayUtils.FirstNOf(keySha256, 16);
		}

		private static byte[] CreateAesIvFromSupportCode(string supportCode, ulong timeFactor, bool simplifiedImplementation, StreamWriter instructionWriter = null)
		{
			if (simplifiedImplementation)
				return CreateAesIvFromSupportCodeSimplified(supportCode, timeFactor, instructionWriter);

			var hashedSupportCode = HashSha256(supportCode);
			var hashedTimeFactor = ULongToBytes(timeFactor);

			return ArrayUtils.FirstNOf(ArrayUtils.MultiplyBytes(hashedSupportCode, hashedTimeFactor), 16);
		}

		private static byte[] CreateAes256KeyFromProductKey(string productKey, StreamWriter instructionWriter = null)
		{
			return HashSha256(productKey);
		}
	}
}
