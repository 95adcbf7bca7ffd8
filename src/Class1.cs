/*
 * Signs a firmware file for a COM caller in two calls that share the Hash_bytes field.
 * GetHashSha256 stores a file's SHA-256 digest, and SignBCUstring must be called after it because
 * it reads that digest; without it, hash_byte.Length throws NullReferenceException. SignBCUstring
 * packs a binary record from its string arguments and the digest, then signs it with the RSA
 * private key from a PFX file. It writes the name, digest, a UTF-16 divider and the signed header
 * to firmware.ead in the working directory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace BCUsignature
{
    [ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterface(typeof(IMyClass))]
    [ComVisible(true)]
    public class MyClass : IMyClass
    {
        /// <summary>
        /// Digest of the last hashed file; null until GetHashSha256 has run.
        /// </summary>
        private byte[] Hash_bytes = null;

        public bool GetHashSha256(string filename)
        {

            SHA256 mySHA256 = SHA256Managed.Create();
            using (FileStream fileStream = File.OpenRead(filename))
            {
                if (fileStream != null)
                {
                    // Reads the whole stream and keeps the 32-byte digest for the next signing
                    // call.
                    Hash_bytes = mySHA256.ComputeHash(fileStream);
                    return true;
                }
                else { return false; }
            }
        }

        public string SignBCUstring([MarshalAs(UnmanagedType.BStr)] string name, [MarshalAs(UnmanagedType.BStr)] string OneTime, [MarshalAs(UnmanagedType.BStr)] string AR, [MarshalAs(UnmanagedType.BStr)] string UUID, [MarshalAs(UnmanagedType.BStr)] string Pkey)
        {
            byte[] Signature;
            string password = "";
            string uuid128bit = UUID;
            byte[] signer_id_128bit = new byte[16];
            int hexStringLen = 32;
            byte[] firmware_name = Encoding.Unicode.GetBytes(name);
            byte[] hash_byte = Hash_bytes;
            UInt16 firmware_name_length_Uint16 = (UInt16)firmware_name.Length;
            UInt16 hash_length_Uint16 = (UInt16)hash_byte.Length;
            // OneTime must parse as an integer from 0 to 255, or Convert.ToByte throws
            // OverflowException.
            byte one_time_flag = Convert.ToByte(Convert.ToInt32(OneTime));
            // AR becomes 4 bytes in machine byte order, which is little-endian on common
            // platforms.
            byte[] artifacid_int32 = BitConverter.GetBytes(Convert.ToInt32(AR));
            byte aicTag = 0x01;
            byte bcuTag_reserved = 0x00;

            //判断UUID长度
            if (uuid128bit.Length != hexStringLen)
            {

                uuid128bit = "FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFF";
            }
        

            for (int i = 0; i < hexStringLen; i += 2) // for\u5faa\u73af\uff0c16\u6b21
            {
                // Each pair of hex digits becomes one byte; a 32-character UUID holding non-hex
                // characters throws FormatException.
                signer_id_128bit[i / 2] = Convert.ToByte(uuid128bit.Substring(i, 2), 16);
            }

            // Layout is 6 bytes of tag, lengths and flag, 4 of AR, 1 reserved and 16 of id, then
            // name and hash; name "fw" (4 UTF-16 bytes) with a 32-byte hash gives 6+4+1+16+4+32 =
            // 63 bytes.
            byte[] data = new byte[6 + artifacid_int32.Length + 0x0001 + signer_id_128bit.Length + firmware_name.Length + hash_byte.Length];
            byte[] lenName = BitConverter.GetBytes(firmware_name_length_Uint16);
            byte[] lenHash = BitConverter.GetBytes(hash_length_Uint16);
            data[0] = aicTag;
            data[1] = lenName[0];
            data[2] = lenName[1];
            data[3] = lenHash[0];
            data[4] = lenHash[1];
            data[5] = one_time_flag;
            artifacid_int32.CopyTo(data, 6);
            data[10] = bcuTag_reserved;
            signer_id_128bit.CopyTo(data, 11);//UUID
            firmware_name.CopyTo(data, 11 + signer_id_128bit.Length);
            hash_byte.CopyTo(data, 11 + signer_id_128bit.Length + firmware_name.Length);

            // The PFX is opened with an empty password and Exportable, which
            // ExportParameters(true) below needs to read the private key parts.
            using (X509Certificate2 pfxFile = new X509Certificate2(Pkey, password, X509KeyStorageFlags.Exportable))
            using (RSACryptoServiceProvider pfxKey = (RSACryptoServiceProvider)pfxFile.PrivateKey)
            using (RSACryptoServiceProvider rsaProvider = new RSACryptoServiceProvider())
            {
                rsaProvider.ImportParameters(pfxKey.ExportParameters(true));

                Signature = rsaProvider.SignData(data, "SHA256");
            }
            // Dropping name and hash leaves the fixed 27-byte header: 63 - 36 = 27 in the example
            // above.
            int datalength = data.Length - (firmware_name.Length + hash_byte.Length);
            byte[] dataTmpSig = new byte[datalength + Signature.Length];
            byte[] dataTmpUnsig = new byte[datalength];

            Array.Clear(dataTmpSig, 0, dataTmpSig.Length);
            Array.Clear(dataTmpUnsig, 0, dataTmpUnsig.Length);

            Buffer.BlockCopy(data, 0, dataTmpUnsig, 0, datalength);
            Buffer.BlockCopy(data, 0, dataTmpSig, 0, datalength);


            // The signature is appended in reversed byte order; a 2048-bit key gives 256 bytes, so
            // dataTmpSig is 283 bytes.
            for (int j = 0; j < Signature.Length; j++)
            {
                dataTmpSig[datalength + j] = Signature[Signature.Length - j - 1];
            }

            byte[] dataSig = new byte[Signature.Length];
            Array.Clear(dataSig, 0, dataSig.Length);
            for (int k = 0; k < Signature.Length; k++)
            {
                dataSig[k] = Signature[Signature.Length - k - 1];
            }

            byte[] divider = Encoding.Unicode.GetBytes("<BEAM/>");
           
            // Deleting first makes the Append stream start from an empty file.
            if (File.Exists("firmware.ead"))
            {
                File.Delete("firmware.ead");
            }

            using (FileStream fs = new FileStream("firmware.ead", FileMode.Append))
            {

                fs.Write(firmware_name, 0, firmware_name.Length);                
                fs.Write(hash_byte, 0, hash_byte.Length);
                fs.Write(divider, 0,divider.Length);
                fs.Write(dataTmpSig, 0, dataTmpSig.Length);
            }


            // Always returns an empty string; the result is the written file.
            return "";
        }
     }



    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IMyClass
    {
        string SignBCUstring(string name, string OneTime, string AR, string UUID, string Pkey);
        bool GetHashSha256(string filename);

    }
}
