/*
 * Encrypts and decrypts files with 256-bit Rijndael in CBC mode, using an RSA key pair held in a
 * named key container to protect the symmetric key. CreateAsmKeys, GetPrivateKey or one of the
 * import methods must set up the RSA provider before EncryptFile, DecryptFile or the export
 * methods use it. EncryptFile writes a header of two 4-byte lengths, the RSA-wrapped key and the
 * IV, and then the ciphertext; DecryptFile reads that header back and stores the recovered key and
 * IV in sKey and sIV. EncryptAESFile encrypts with those stored values directly. Each file or key
 * operation clears the error state first, and when it catches an exception it sets ErrFlag and
 * ErrLog instead of throwing.
 */
namespace AttendanceHandlerService
{
    using Microsoft.Win32;
    using System;
    using System.Data;
    using System.IO;
    using System.Web;
    using System.Text;
    using System.Security.Cryptography;

    public class encryptor
    {
        /// <summary>
        /// Reused for every RSA provider this class creates; the only setting changed on it is the
        /// container name.
        /// </summary>
        private CspParameters cspp;
        /// <summary>
        /// Replaced by CreateAsmKeys, the import methods and GetPrivateKey; EncryptFile,
        /// DecryptFile and the export methods use whichever provider was set last.
        /// </summary>
        private RSACryptoServiceProvider rsa;
        private string vErrLog = string.Empty;
        private bool vErrFlag = false;
        
        private string PubKeyFile = string.Empty;
        private string PriKeyFile = string.Empty;
        /// <summary>
        /// Set only by CreateAsmKeys; the import methods and GetPrivateKey reopen the container
        /// under this name.
        /// </summary>
        private string keyName = string.Empty;

        /// <summary>
        /// Key and IV for EncryptAESFile; DecryptFile overwrites them with the values recovered
        /// from a file header, and callers can also set them through sKey and sIV.
        /// </summary>
        private byte[] svKey;
        private byte[] svIV;

        public bool ErrFlag
        {
            get { return vErrFlag; }
            set { vErrFlag = value; }
        }
        public string ErrLog
        {
            get { return vErrLog; }
            set { vErrLog = value; }
        }
        private void ClearErrors()
        {
            vErrFlag = false;
            vErrLog = string.Empty;
        }
        public byte[] sKey
        {
            get { return svKey; }
            set { svKey = value; }
        }
        public byte[] sIV
        {
            get { return svIV; }
            set { svIV = value; }
        }

        public encryptor()
        {
            this.cspp = new CspParameters();
        }
        
        /// <summary>
        /// Opens the named container, or creates it with a new pair, and sets PersistKeyInCsp so
        /// the pair stays in the key store. Returns a label saying whether only the public half is
        /// held, or null with ErrFlag set on failure.
        /// </summary>
        public string CreateAsmKeys(string key_Name)
        {
            try
            {
                ClearErrors();
                keyName = key_Name;
                this.cspp.KeyContainerName = keyName;
                this.rsa = new RSACryptoServiceProvider(this.cspp);
                this.rsa.PersistKeyInCsp = true;
                if (this.rsa.PublicOnly)
                {
                    return "Key: " + this.cspp.KeyContainerName + " - Public Only";
                }
                else
                {
                    return "Key: " + this.cspp.KeyContainerName + " - Full Key Pair";
                }
            }
            catch (Exception ex)
            {
                vErrFlag = true;
                vErrLog = ex.Message;
                return null;
            }
        }
        /// <summary>
        /// Encrypts with the caller's sKey and sIV instead of generating new ones, and writes no
        /// header, so the output holds only ciphertext. The IV must be 32 bytes to match the
        /// 256-bit block size set below.
        /// </summary>
        public bool EncryptAESFile(string inFile, string outFile)
        {
            RijndaelManaged RMCrypto = new RijndaelManaged();
            RMCrypto.KeySize = 256;
            RMCrypto.BlockSize = 256;
            RMCrypto.Mode = CipherMode.CBC;

            try
            {
                ClearErrors();
                ICryptoTransform encryptor = RMCrypto.CreateEncryptor(svKey, svIV);
                using (FileStream fsOut = new FileStream(outFile, FileMode.Create))
                {
                    using (CryptoStream cs = new CryptoStream(fsOut,
                                        encryptor, CryptoStreamMode.Write))
                    {

                        int bytesRead = 0;
                        int totalBytesRead = 0;
                        // Reads one 32-byte block per pass; the loop ends when Read returns 0, and
                        // that last pass writes nothing.
                        int blockSizeBytes = RMCrypto.BlockSize / 8;
                        byte[] data = new byte[blockSizeBytes];
                        int count = 0;

                        using (FileStream fsIn = new FileStream(inFile,
                           FileMode.Open))
                        {
                            do
                            {

                                bytesRead = fsIn.Read(data, 0, blockSizeBytes);
                                totalBytesRead += bytesRead;
                                cs.Write(data, 0, bytesRead);
                                count += blockSizeBytes;
                            } while (bytesRead > 0);
                            fsIn.Close();
                        }
                        // Writes the padded final block, so even an empty input produces one full
                        // 32-byte block of output.
                        cs.FlushFinalBlock();
                        cs.Close();
                    }
                    fsOut.Close();
                }
                return true;
            }
            catch (Exception ex)
            {
                vErrFlag = true; vErrLog = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Generates a fresh random key and IV on every call and wraps the key with RSA; false
        /// selects PKCS#1 v1.5 padding rather than OAEP. Writes the layout DecryptFile expects: key
        /// length, IV length, wrapped key, IV, then ciphertext.
        /// </summary>
        public bool EncryptFile(string inFile, string outFile)
        {
            RijndaelManaged RMCrypto = new RijndaelManaged();
            RMCrypto.KeySize = 256;
            RMCrypto.BlockSize = 256;
            RMCrypto.Mode = CipherMode.CBC;
            RMCrypto.GenerateKey();
            RMCrypto.GenerateIV();
            ICryptoTransform encryptor = RMCrypto.CreateEncryptor();

            try
            {
                ClearErrors();
                // If no RSA provider has been set yet, this throws inside the try; the catch then
                // returns false.
                byte[] encryptKey = this.rsa.Encrypt(RMCrypto.Key, false);

                byte[] LenK = new byte[4];
                byte[] LenIV = new byte[4];

                // Example: a 1024-bit RSA key wraps the 32-byte AES key into 128 bytes, so the
                // header is 4 + 4 + 128 + 32 = 168 bytes. BitConverter writes the lengths in the
                // machine's byte order.
                int lKey = encryptKey.Length;
                LenK = BitConverter.GetBytes(lKey);
                int lIV = RMCrypto.IV.Length;
                LenIV = BitConverter.GetBytes(lIV);

                using (FileStream fsOut = new FileStream(outFile, FileMode.Create))
                {
                    // The order of these four writes is the header layout that DecryptFile seeks
                    // through by fixed offsets.
                    fsOut.Write(LenK, 0, 4);
                    fsOut.Write(LenIV, 0, 4);
                    fsOut.Write(encryptKey, 0, lKey);
                    fsOut.Write(RMCrypto.IV, 0, lIV);
                    using (CryptoStream cs = new CryptoStream(fsOut,
                                        encryptor, CryptoStreamMode.Write))
                    {

                        int bytesRead = 0;
                        int totalBytesRead = 0;
                        int blockSizeBytes = RMCrypto.BlockSize / 8;
                        byte[] data = new byte[blockSizeBytes];
                        int count = 0;

                        using (FileStream fsIn = new FileStream(inFile,
                           FileMode.Open))
                        {
                            do
                            {

                                bytesRead = fsIn.Read(data, 0, blockSizeBytes);
                                totalBytesRead += bytesRead;
                                cs.Write(data, 0, bytesRead);
                                count += blockSizeBytes;
                            } while (bytesRead > 0);
                            fsIn.Close();
                        }
                        cs.FlushFinalBlock();
                        cs.Close();
                    }
                    fsOut.Close();
                }
                return true;
            }
            catch (Exception ex)
            {
                vErrFlag = true; vErrLog = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Reverses EncryptFile. It reads the lengths, the wrapped key and the IV from the header,
        /// unwraps the key with the private RSA key, and then decrypts from the end of the header
        /// to the end of the file.
        /// </summary>
        public bool DecryptFile(string inFile, string outFile)
        {
            RijndaelManaged RMCrypto = new RijndaelManaged();
            RMCrypto.KeySize = 256;
            RMCrypto.BlockSize = 256;
            RMCrypto.Mode = CipherMode.CBC;

            byte[] LenK = new byte[4];
            byte[] LenIV = new byte[4];

            try
            {
                ClearErrors();
                using (FileStream fsIn = new FileStream(inFile, FileMode.Open))
                {
                    fsIn.Seek(0, SeekOrigin.Begin);
                    fsIn.Seek(0, SeekOrigin.Begin);
                    fsIn.Read(LenK, 0, 3);
                    fsIn.Seek(4, SeekOrigin.Begin);
                    fsIn.Read(LenIV, 0, 3);

                    int lenK = BitConverter.ToInt32(LenK, 0);
                    int lenIV = BitConverter.ToInt32(LenIV, 0);

                    // The ciphertext starts after the 8 length bytes, the wrapped key and the IV;
                    // with lengths of 128 and 32 that is offset 168.
                    int startC = lenK + lenIV + 8;
                    int lenC = (int)fsIn.Length - startC;

                    byte[] KeyEncrypted = new byte[lenK];
                    byte[] IV = new byte[lenIV];
                    fsIn.Seek(8, SeekOrigin.Begin);
                    fsIn.Read(KeyEncrypted, 0, lenK);
                    fsIn.Seek(8 + lenK, SeekOrigin.Begin);
                    fsIn.Read(IV, 0, lenIV);

                    // Succeeds only if the provider holds the private half that matches the key
                    // used for wrapping; otherwise the catch returns false with the message in
                    // ErrLog.
                    byte[] KeyDecrypted = this.rsa.Decrypt(KeyEncrypted, false);
                    // Keeps the recovered key and IV, so a following EncryptAESFile call reuses
                    // them.
                    this.svKey = KeyDecrypted;
                    this.svIV = IV;

                    ICryptoTransform decryptor = RMCrypto.CreateDecryptor(KeyDecrypted, IV);
                    using (FileStream fsOut = new FileStream(outFile, FileMode.Create))
                    {
                        int bytesRead = 0;
                        int totalBytesRead = 0;
                        int blockSizeBytes = RMCrypto.BlockSize / 8;
                        byte[] data = new byte[blockSizeBytes];
                        fsIn.Seek(startC, SeekOrigin.Begin);
                        using (CryptoStream cs = new CryptoStream(fsOut, decryptor, CryptoStreamMode.Write))
                        {
                            do
                            {
                                bytesRead = fsIn.Read(data, 0, blockSizeBytes);
                                totalBytesRead += bytesRead;
                                cs.Write(data, 0, bytesRead);
                            } while (bytesRead > 0);
                            // Checks and removes the padding on the last block; a wrong key or
                            // truncated data usually shows up here as an exception.
                            cs.FlushFinalBlock();
                            cs.Close();
                        }
                        fsOut.Close();
                    }
                    fsIn.Close();
                }
                return true;
            }
            catch (Exception ex)
            {
                vErrFlag = true; vErrLog = ex.Message;
                return false;
            }
        }
        
        /// <summary>
        /// Writes only the public parameters as XML and overwrites any existing file.
        /// </summary>
        public bool ExportPublicKey(string path)
        {
            try
            {
                ClearErrors();
                this.PubKeyFile = path;
                using (StreamWriter sw = new StreamWriter(this.PubKeyFile, false))
                {
                    sw.Write(this.rsa.ToXmlString(false));
                    sw.Close();
                }
                return true;
            }
            catch (Exception ex)
            {
                vErrFlag = true; vErrLog = ex.Message;
                return false;
            }
        }
        /// <summary>
        /// Reopens the container named by keyName and loads the key from the file into it. A
        /// public-only key can be used by EncryptFile but not by DecryptFile.
        /// </summary>
        public bool ImportPublicKey(string pubPath)
        {
            try
            {
                ClearErrors();
                this.PubKeyFile = pubPath;
                using (StreamReader sr = new StreamReader(this.PubKeyFile))
                {
                    this.cspp.KeyContainerName = keyName;
                    rsa = new RSACryptoServiceProvider(cspp);
                    string keytxt = sr.ReadToEnd();
                    this.rsa.FromXmlString(keytxt);
                    this.rsa.PersistKeyInCsp = true;
                    sr.Close();
                }
                return true;
            }
            catch (Exception ex)
            {
                vErrFlag = true; vErrLog = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Writes the full key pair, private parameters included, as XML. If the provider holds
        /// only a public key, the call throws and the catch returns false.
        /// </summary>
        public bool ExportPrivateKey(string prkPath)
        {
            try
            {
                ClearErrors();
                PriKeyFile = prkPath;
                using (StreamWriter sw = new StreamWriter(this.PriKeyFile, false))
                {
                    sw.Write(this.rsa.ToXmlString(true));
                    sw.Close();
                }
                return true;
            }
            catch (Exception ex)
            {
                vErrFlag = true; vErrLog = ex.Message;
                return false;
            }
        }
        /// <summary>
        /// Same sequence as ImportPublicKey, but the file carries the private parameters, which
        /// DecryptFile needs.
        /// </summary>
        public bool ImportPrivateKey(string kpath)
        {
            try
            {
                ClearErrors();
                this.PriKeyFile = kpath;
                using (StreamReader sr = new StreamReader(this.PriKeyFile))
                {
                    this.cspp.KeyContainerName = keyName;
                    rsa = new RSACryptoServiceProvider(cspp);
                    string keytxt = sr.ReadToEnd();
                    this.rsa.FromXmlString(keytxt);
                    this.rsa.PersistKeyInCsp = true;
                    sr.Close();
                }
                return true;
            }
            catch (Exception ex)
            {
                vErrFlag = true; vErrLog = ex.Message;
                return false;
            }
        }
        /// <summary>
        /// Reopens the container named by keyName without reading a file. It picks up the pair
        /// persisted there earlier, or a new pair if the container held none.
        /// </summary>
        public bool GetPrivateKey()
        {
            try
            {
                ClearErrors();
                this.cspp.KeyContainerName = keyName;
                rsa = new RSACryptoServiceProvider(cspp);
                this.rsa.PersistKeyInCsp = true;
                return true;
            }
            catch (Exception ex)
            {
                vErrFlag = true; vErrLog = ex.Message;
                return false;
            }
        }
    }
} 
