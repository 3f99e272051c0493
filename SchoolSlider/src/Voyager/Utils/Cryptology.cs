using System.IO;
using System.Security.Cryptography;
using System.Text;
using SchoolSlider.DataModel;

namespace Voyager.Utils
{
    /// <summary>
    /// The packed database's slide encryption: AES (Rijndael, 256-bit key, 128-bit block) whose key
    /// and then IV are drawn from Rfc2898DeriveBytes over the password and GlobalVars.Salt.
    /// </summary>
    public static class Cryptology
    {
        public static byte[] EncryptStream(Stream input, string password)
        {
            using (RijndaelManaged cipher = createCipher(password))
            {
                return transform(input, cipher.CreateEncryptor());
            }
        }

        /// <summary>
        /// Throws a CryptographicException when the data was not encrypted under this password.
        /// </summary>
        public static byte[] DecryptStream(Stream input, string password)
        {
            using (RijndaelManaged cipher = createCipher(password))
            {
                return transform(input, cipher.CreateDecryptor());
            }
        }

        static RijndaelManaged createCipher(string password)
        {
            RijndaelManaged cipher = new RijndaelManaged
            {
                KeySize = 256,
                BlockSize = 128
            };
            Rfc2898DeriveBytes pdb = new Rfc2898DeriveBytes(password, Encoding.ASCII.GetBytes(GlobalVars.Salt));
            cipher.Key = pdb.GetBytes(cipher.KeySize / 8);
            cipher.IV = pdb.GetBytes(cipher.BlockSize / 8);
            return cipher;
        }

        static byte[] transform(Stream input, ICryptoTransform transform)
        {
            using (MemoryStream output = new MemoryStream())
            {
                using (CryptoStream cs = new CryptoStream(output, transform, CryptoStreamMode.Write))
                {
                    input.CopyTo(cs);
                }
                return output.ToArray();
            }
        }
    }
}
