/*
 * Copies the second byte of each pair in the file named by the first argument into a new file at
 * that path plus "_out.srm".
 */
using System.IO;

namespace tool_for_majestic
{
    class Program
    {
        static void Main(string[] args)
        {
            if (args.Length < 1)
                return;
            FileStream fs = File.OpenRead(args[0]);
            byte[] arr = new byte[fs.Length];
            fs.Read(arr, 0, arr.Length);
            fs.Close();
            // A trailing unpaired byte is dropped, so a 5-byte input yields 2 bytes, taken from
            // indexes 1 and 3.
            byte[] out_arr = new byte[arr.Length / 2];
            for (int i = 0; i < out_arr.Length; i++)
            {
                out_arr[i] = arr[i * 2 + 1];
            }
            fs = File.Create(args[0] +
                "_out.srm");
            fs.Write(out_arr, 0, out_arr.Length);
            fs.Close();

        }
    }
}
