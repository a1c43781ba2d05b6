/*
 * Converts ROM images in place: the first command-line argument, or every file in the working
 * directory, is read whole, passed to rom32xToBin and overwritten when that returns non-null. The
 * converter drops a 512-byte header and, within each 16 KB block, interleaves the two 8 KB halves
 * byte by byte.
 */
using System;
using System.IO;

namespace _32x_to_bin
{
	class Program
	{
		/// <summary>
		/// Counts files rewritten in this run; shown only in directory mode.
		/// </summary>
		static int converted_counter;
		static void Main(string[] args)
		{
			converted_counter = 0;
			Console.WriteLine("32x to BIN converter. all (c) 2010 Sample Author");
			Console.WriteLine("homepage: http://tools.example");
			Console.WriteLine("");
			string[] files;
			if (args.Length != 0)
			{
				files = new string[1];
				files[0] = args[0];
            } else {
                files = getFileList();
			}
            for (int i = 0; i < files.Length; i++)
            {
				FileStream fs = File.OpenRead(files[i]);
				byte[] data = new byte[fs.Length];
                fs.Read(data, 0, data.Length);
                fs.Close();
				data = rom32xToBin(data);
                if (data != null) {
                    converted_counter++;
                    // Deleting first stops OpenWrite from leaving old trailing bytes, since the
                    // output is 512 bytes shorter.
                    File.Delete(files[i]);
                    fs = File.OpenWrite(files[i]);
                    fs.Write(data, 0, data.Length);
                    fs.Close();
                }
			}
	        if (args.Length == 0)
	        {
				Console.WriteLine("converted files: " + converted_counter);
                Console.WriteLine("press enter");
                Console.ReadLine();
	        }
        }

		static string[] getFileList()
		{
            return Directory.GetFiles(@"./");
        }
		
		static byte[] rom32xToBin(byte[] data)
		{
			// Accepts only a 512-byte header plus whole 16 KB blocks, so 16896 bytes passes while
			// 16900 returns null and leaves the file untouched.
			if (((data.Length - 512) % (16 * 1024)) != 0)
			{
				return null;
			}

			byte[] temp_array = new byte[data.Length - 512];
			for (int i = 0; i < temp_array.Length; i += (16 * 1024))
			{
				for (int j = 0; j < 8192; j++)
				{
					// Even output bytes come from the block's second half and odd ones from its
					// first; j=1 fills offsets 2 and 3 from post-header offsets 8193 and 1.
					temp_array[i + (j << 1)] = data[i + j + 8192 + 512];
					temp_array[i + (j << 1) + 1] = data[i + j + 512];
				}
			}
			return temp_array;
        }
    }
}
