// Stand-in for the maker's COM encryption component EncDec (Interop.EncDec: clsEncripta, clsEncriptaClass,
// TipoEnc), written from its callers in 001. Its callers use Desencripta only on data the product hides
// (the licence file, the document-signing RSA key parts, stored passwords, the sealed document hashes), so
// this stand-in has no decoder: Desencripta always throws, which every caller already handles (catch, or an
// error passed up), and every licence stays refused. Encripta does the standard transforms for real: SHA1
// (document hash; key and seed play no part) and TripleDES for the modes that only seal a value
// (TripleDES, Encriptar); the sealed form is this stand-in's own, and nothing here can open it again.
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace EncDec
{
    /// <summary>
    /// Modes of the component. Values are explicit because the licence file's &lt;ver&gt; is cast straight to
    /// this type (LicencasMan.cs); any value gives a mode, and Desencripta refuses every one of them.
    /// </summary>
    public enum TipoEnc
    {
        Ambos = 0,
        Base64 = 1,
        Encriptar = 2,
        Forte = 3,
        Panda = 4,
        RSA = 5,
        SHA1 = 6,
        STRING = 7,
        SenhaRSA = 8,
        TripleDES = 9,
        encAESKey128 = 10,
        toAscii = 11,
    }

    /// <summary>
    /// The component's interface under its type-library name; callers write both
    /// <c>new clsEncripta()</c> and <c>new clsEncriptaClass()</c>, as with any imported COM class.
    /// </summary>
    [ComImport]
    [Guid("34fb9dca-f8fa-4276-b5d2-d8db08213940")]
    [CoClass(typeof(clsEncriptaClass))]
    public interface clsEncripta
    {
        string Encripta(TipoEnc tipo, string key, string text, int seed);
        string Desencripta(TipoEnc tipo, string key, string text, int seed);
    }

    [Guid("984c83cd-6622-4785-8d47-8d55a7771b77")]
    [ClassInterface(ClassInterfaceType.None)]
    public class clsEncriptaClass : clsEncripta
    {
        public virtual string Encripta(TipoEnc tipo, string key, string text, int seed)
        {
            if (text == null)
                text = "";
            if (key == null)
                key = "";

            switch (tipo)
            {
                case TipoEnc.SHA1:
                    // Hash of the text in the same code page the project signs with (CSSL.Assina_Nova).
                    using (SHA1 sha = new SHA1CryptoServiceProvider())
                    {
                        return Convert.ToBase64String(sha.ComputeHash(Encoding.GetEncoding(1252).GetBytes(text)));
                    }
                case TipoEnc.TripleDES:
                case TipoEnc.Encriptar:
                    using (MD5 md5 = new MD5CryptoServiceProvider())
                    using (TripleDESCryptoServiceProvider des = new TripleDESCryptoServiceProvider())
                    {
                        des.Key = md5.ComputeHash(Encoding.UTF8.GetBytes(key));
                        des.Mode = CipherMode.ECB;
                        des.Padding = PaddingMode.PKCS7;
                        byte[] plain = Encoding.UTF8.GetBytes(text);
                        using (ICryptoTransform enc = des.CreateEncryptor())
                        {
                            return Convert.ToBase64String(enc.TransformFinalBlock(plain, 0, plain.Length));
                        }
                    }
                default:
                    throw new NotSupportedException(String.Format("EncDec: mode {0} is not available in this build.", tipo));
            }
        }

        public virtual string Desencripta(TipoEnc tipo, string key, string text, int seed)
        {
            throw new CryptographicException(String.Format("EncDec: mode {0} cannot be decoded in this build (the data is hidden by the maker's component).", tipo));
        }
    }
}
