using System;
using System.Security.Cryptography;
using System.Text;

// AES-GCM with a key derived from the password: salt, nonce, tag and cipher text kept in one Base64 string.
// Decrypt throws on a wrong password or a damaged text.
public static class AES
{
	private const int SaltSize = 16;
	private const int NonceSize = 12;
	private const int TagSize = 16;

	private static byte[] Key(string password, byte[] salt)
	{
		return Rfc2898DeriveBytes.Pbkdf2(password, salt, 100000, HashAlgorithmName.SHA256, 32);
	}

	public static string Encrypt(string text, string password)
	{
		byte[] plain = Encoding.UTF8.GetBytes(text);
		byte[] data = new byte[SaltSize + NonceSize + TagSize + plain.Length];
		RandomNumberGenerator.Fill(data.AsSpan(0, SaltSize + NonceSize));
		using(AesGcm aes = new AesGcm(Key(password, data[..SaltSize]), TagSize))
		{
			aes.Encrypt(data.AsSpan(SaltSize, NonceSize), plain, data.AsSpan(SaltSize + NonceSize + TagSize), data.AsSpan(SaltSize + NonceSize, TagSize));
		}
		return Convert.ToBase64String(data);
	}

	public static string Decrypt(string text, string password)
	{
		byte[] data = Convert.FromBase64String(text);
		byte[] plain = new byte[data.Length - SaltSize - NonceSize - TagSize];
		using(AesGcm aes = new AesGcm(Key(password, data[..SaltSize]), TagSize))
		{
			aes.Decrypt(data.AsSpan(SaltSize, NonceSize), data.AsSpan(SaltSize + NonceSize + TagSize), data.AsSpan(SaltSize + NonceSize, TagSize), plain);
		}
		return Encoding.UTF8.GetString(plain);
	}
}
