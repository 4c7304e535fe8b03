/*
 * Encrypts a string to AES bytes and decrypts such bytes back to text, deriving both key and IV
 * from plain strings through BytesFromString. Each public method turns its password and IV strings
 * into 16 ASCII bytes, so decryption only restores the text when given the same two strings used
 * for encryption. Encryption writes the text through a StreamWriter into a CryptoStream over a
 * memory buffer, and decryption reads it back the same way with a StreamReader.
 */
using System.Security.Cryptography;
using System.Text;
using System.IO;
using System;
using System.Windows.Input;

namespace ECRData {
	public static class Protect {
		public static byte[] EncryptStringToBytes_Aes(string plainText, string pwd, string piv)
		{
			// An empty string is rejected here too, with the same ArgumentNullException as null.
			if ((plainText == null )|| plainText.Length <= 0 )
				throw new ArgumentNullException("plainText");
			var Key = BytesFromString(pwd);
			var IV = BytesFromString(piv);
			if ((Key == null) || (Key.Length == 0) )
				throw new ArgumentNullException("Key");
			if ((IV == null) || (IV.Length == 0) )
				throw new ArgumentNullException("IV");

			byte[] encrypted;
			using (Aes aesAlg = Aes.Create()) {
				aesAlg.Key = Key;
				aesAlg.IV = IV;

				ICryptoTransform encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);

				using (MemoryStream msEncrypt = new MemoryStream()) {
					using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write)) {
						using (StreamWriter swEncrypt = new StreamWriter(csEncrypt)) {
							swEncrypt.Write(plainText);
						}
						// The buffer is read only after the StreamWriter is disposed, because
						// disposing it flushes and closes the CryptoStream, which writes the final
						// padded block; MemoryStream.ToArray still works on the closed stream.
						encrypted = msEncrypt.ToArray();
					}
				}
			}
			return encrypted;
		}

		public static string DecryptStringFromBytes_Aes(byte[] cipherText, string pwd, string piv) {
			if((cipherText == null ) ||( cipherText.Length <= 0) )
				throw new ArgumentNullException("cipherText");
			var Key = BytesFromString(pwd);
			var IV = BytesFromString(piv);
			if((Key == null) || ( Key.Length <= 0))
				throw new ArgumentNullException("Key");
			if((IV == null ) || ( IV.Length <= 0))
				throw new ArgumentNullException("IV");

			string plaintext = null;
			using (Aes aesAlg = Aes.Create()) {
				aesAlg.Key = Key;
				aesAlg.IV = IV;

				ICryptoTransform decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);

				using (MemoryStream msDecrypt = new MemoryStream(cipherText)) {
					using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read)) {
						using (StreamReader srDecrypt = new StreamReader(csDecrypt)) {
							plaintext = srDecrypt.ReadToEnd();
						}
					}
				}
			}

			return plaintext;
		}

		/// <summary>
		/// Appends each character's index after it, reverses the result, then pads or cuts it to 16
		/// characters: "ab" becomes "a0b1", reversed to "1b0a", padded to "1b0a" plus twelve '-'
		/// characters. The 16 ASCII bytes give a 128-bit key or IV.
		/// </summary>
		private static byte[] BytesFromString(string sk) {
			int i;
			string s = "";
			for(i=0; i<sk.Length; i++) {
				s += sk[i].ToString() + i.ToString();
			}
			var ar = s.ToCharArray();
			Array.Reverse(ar);
			s = new string(ar);
			// Longer strings keep only the first 16 reversed characters, which come from the end
			// of the original string; indexes of 10 or more add two digits each.
			if(s.Length < 16) s += new string('-', 16 - s.Length);
			else s = s.Substring(0, 16);
			var asc = new ASCIIEncoding();
			var bytes = asc.GetBytes(s);
			return bytes;
		}
	}
}
