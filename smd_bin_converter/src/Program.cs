/*
 * Converts files that carry a 512-byte header and interleaved 16384-byte blocks into flat
 * binaries, overwriting each file in place. With no arguments every file in the current directory
 * is tried; otherwise only the first argument's path is. Each file is read whole, validated and
 * de-interleaved by smdToBin and loadSmd, and rewritten only when non-null data comes back.
 */
using System;
using System.IO;




namespace smd_bin_converter
{
    class Program
    {

        static int converted_counter;

        static void Main(string[] args)
        {
            converted_counter = 0;
            Console.WriteLine("SMD to BIN converter. all (c) 2010 Jan Novak");
            Console.WriteLine("homepage: http://romtools.example");
            Console.WriteLine("");

            string[] fileList;

            //run mode
            if (args.Length == 0)
            {
                //console mode
                fileList = getFileList();      
                
            }
            else
            {
                //explorer mode
                fileList = new string[1];
                fileList[0] = args[0];

                
            }


            for (int i = 0; i < fileList.Length; i++)
            {
                

                FileStream fs = File.OpenRead(fileList[i]);
                byte[] data = new byte[fs.Length];
                fs.Read(data, 0, data.Length);
                fs.Close();



                data=smdToBin(data, fileList[i]);

                if (data != null)
                {
                    converted_counter++;
                    // The file is deleted first because OpenWrite does not truncate, and the
                    // output is always 512 bytes shorter, so old trailing bytes would otherwise
                    // remain.
                    File.Delete(fileList[i]);
                    fs = File.OpenWrite(fileList[i]);
                    fs.Write(data, 0, data.Length);
                    fs.Close();
                }

            }

            // The count and pause appear only in directory mode.
            if (args.Length == 0) {
                Console.WriteLine("converted files: " + converted_counter);
                Console.WriteLine("press enter");
                Console.ReadLine();
            }
            
        }

        static string[] getFileList()
        {
            return Directory.GetFiles("./");
        }

        static byte[] smdToBin(byte[] data, string name)
        {


            // The first byte must equal the number of 16384-byte blocks after the header, e.g.
            // 33280 bytes with data[0] == 2; anything else leaves the file untouched.
            if (data.Length < 512 || data.Length - 512 != data[0] * 16384)
            {
                return null;
            }

            // Any exception during conversion falls through to return null, so that file is
            // skipped.
            try
            {
                byte[] buff = loadSmd(data, 0, data.Length);
                Console.WriteLine("converted: " + name);
                return buff;
            }
            catch (Exception)
            {


            }


            return null;

        }



        static byte[] loadSmd(byte[] src, int offset, int len)
        {
            // The 512-byte header is dropped from the output.
            int blockCount = (len - 512) / 16384;
            int cntA;
            int cntB;

            byte[] temp = new byte[16384];
            byte[] buff = new byte[16384];
            byte[] dst = new byte[blockCount * 16384];
            int dstOfs = 0;

            for (int i = 0; i < blockCount; i++) {
                cntA = 0;
                // The first 8192 bytes of a block fill odd positions and the last 8192 fill even
                // ones, so buff[0] goes to temp[1] and buff[8192] to temp[0].
                cntB = 1;
                Array.Copy(src, 16384 * i + 512 + offset, buff, 0, 16384);

                for (int j = 0; j < 16384; j++)
                {
                    if (j < 8192)
                    {
                        temp[cntB] = buff[j];
                        cntB += 2;
                    }
                    else
                    {
                        temp[cntA] = buff[j];
                        cntA += 2;
                    }
                }
                Array.Copy(temp, 0, dst, dstOfs, temp.Length);
                dstOfs += temp.Length;
            }


            return dst;
                    

        }



    }
}
