/*
 * Rewrites each file named on the command line to exactly 65536 bytes, cutting longer files and
 * padding shorter ones with zeros.
 */
using System;
using System.Linq;
using System.IO;

namespace _64kfix
{
    class Program
    {
        static void Main(string[] args)
        {
            for (var i = 0; i<args.Length; i++)
            {
                var f = File.OpenRead(args[i]);
                var barr = new byte[65536];
                f.Read(barr, 0, (int)Math.Min(65536, f.Length));
                f.Close();
                File.Delete(args[i]);
                f = File.OpenWrite(args[i]);
                // The whole buffer is written, so bytes past the data read stay zero.
                f.Write(barr, 0, barr.Length);
                f.Close();
            }
        }
    }
}
