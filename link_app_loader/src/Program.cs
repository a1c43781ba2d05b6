/*
 * Uploads a binary file over a serial link to a unit's RAM and then tells the unit to run it. Main
 * loads the file into a zero-padded buffer, connect probes every serial port until one answers the
 * test command, and then the set-address, block-write and jump commands are sent in that order.
 * Each command starts with the CMD_NEW_CMD byte followed by a command byte. The static port and
 * file_data are shared by all the methods.
 */
using System;
using System.IO;
using System.IO.Ports;

namespace link_app_loader
{
    class Program
    {
        const byte CMD_NEW_CMD = 0x2A;//'*';

        const byte CMD_OK = 0x6B;

        const byte CMD_TEST = (byte)'t';
         
        const byte CMD_WRITE_DWORDS = (byte)'S';

        const byte CMD_JMP_TO_RAM_APP = (byte)'j';
          
        const byte CMD_SET_ADDR = (byte)'a';

        const int SEGA_RAM_ADDR = 0xFF0000;

        static SerialPort port;
        static byte[] file_data;

        static void Main(string[] args)
        {
            Console.WriteLine("lnk-app-loader v1.1");
            Console.WriteLine("all (c)2009 Sample Author");           
            Console.WriteLine("homepage: http://sample-author.example");
            Console.WriteLine("--------------------------------");

            if (args.Length < 1)
            {
                Console.WriteLine("no file for upload");
                return;
            }

            port = new SerialPort();

            file_data = loadFile(args[0]);                     

            

            try
            {
                Console.WriteLine("connecting...");
                connect();

                //set ram address
                portWriteByte(CMD_NEW_CMD);
                // The four address bytes go high byte first, forming 0x00FF0000.
                portWriteByte(CMD_SET_ADDR);
                portWriteByte(0x00);
                portWriteByte(0xff);
                portWriteByte(0x00);
                portWriteByte(0x00);  


                //send application data
                Console.WriteLine("upload data...");
                // Each block must be acknowledged before the next is sent, so a missing reply
                // stops the upload.
                uploadData(file_data);

                //send execute command;
                portWriteByte(CMD_NEW_CMD);
                portWriteByte(CMD_JMP_TO_RAM_APP);
                port.Close();
                Console.WriteLine("OK: done");
            }
            catch (Exception e)
            {
                Console.WriteLine("ERROR: " + e.Message);
            }
        }
        private static byte[] loadFile(string filename)
        {
            file_data = null;

            FileStream fs = File.OpenRead(filename);

            int size = (int)fs.Length;
            // The cap of 64512 is 252 blocks of 256 bytes, so rounding up afterwards never exceeds
            // it.
            if (size > 64512) size = 64512;

            // Rounds up to whole 256-byte blocks, for example 1000 becomes 1024; the new array's
            // extra bytes stay zero.
            if (size % 256 != 0) size += 256 - (size % 256);

            byte[] tmp_data = new byte[size];

            fs.Read(tmp_data, 0, tmp_data.Length);

            fs.Close();

            return tmp_data;
        }

        private static void connect()
        {   
            bool port_is_open = false;

            string[] port_names = SerialPort.GetPortNames();
            for (int i = 0; i < port_names.Length; i++)
            {
                try
                {
                    port_is_open = false;
                    // A port that throws or does not answer CMD_OK within 100 ms is closed, so
                    // only a port that passed the probe can remain open.
                    port.PortName = port_names[i];
                    port.BaudRate = 921600;
                    port.Open();
                    port_is_open = true;

                    portWriteByte(CMD_NEW_CMD);
                    portWriteByte(CMD_TEST);
                    port.ReadTimeout = 100;
                    byte resp = (byte)port.ReadByte();

                    if (resp != CMD_OK) throw new Exception("no response from " + port_names[i]);

                }
                catch (Exception)
                {
                    if(port_is_open)port.Close();
                }
            }

            // The open state of the port, not a flag, decides whether any unit answered.
            if (!port.IsOpen) throw new Exception("link unit not detected");
            // Block acknowledgments get a longer wait than the probe.
            port.ReadTimeout = 1000;
        }

        private static void portWriteByte(byte data)
        {
            byte[] buff = new byte[1];
            buff[0] = data;
            port.Write(buff, 0, 1);
        }

        private static void uploadData(byte[] data)
        {
            DateTime time = DateTime.Now;
            int step = 0x100;

            for(int data_addr = 0; data_addr < data.Length; data_addr += step)
            {
                // SerialPort's default ASCII encoding sends each of these two characters as one
                // byte.
                port.Write("" + (char)CMD_NEW_CMD + (char)CMD_WRITE_DWORDS);
                // The length is given in 32-bit words, high byte first: 256 / 4 = 64 gives 0x00
                // then 0x40.
                portWriteByte((byte)(step/4>>8));
                portWriteByte((byte)(step/4));
                port.Write(data, data_addr, step);

                // A timeout here throws, and Main reports it as an error.
                int resp = port.ReadByte();
                if (resp != CMD_OK) throw new Exception("unexpected response: " + resp);
            }
            // Ticks are 100 ns, so dividing by 10000 gives milliseconds.
            Console.WriteLine("time: " + ((DateTime.Now.Ticks - time.Ticks) / 10000));//total execution time
        }
    }
}
