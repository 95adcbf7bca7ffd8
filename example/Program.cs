/*
 * Hashes the firmware file named in args[0], then signs with the next five arguments, which needs
 * that hash first, and prints firmware.ead's full path and length.
 */
using System;
using System.IO;
using BCUsignature;

// Usage: Example.exe firmware-file name OneTime AR UUID pfx-file
class Program
{
    static void Main(string[] args)
    {
        Exports.GetClass(out IMyClass signer);
        signer.GetHashSha256(args[0]);
        signer.SignBCUstring(args[1], args[2], args[3], args[4], args[5]);
        Console.WriteLine("{0}: {1} bytes", Path.GetFullPath("firmware.ead"), new FileInfo("firmware.ead").Length);
    }
}
