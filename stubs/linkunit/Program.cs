// Stand-in for the link unit, the serial device that link_app_loader uploads to; the real unit can't
// be had here. It opens a pseudo-terminal, prints its path on its first line and answers the loader's
// commands from what it reads: it keeps 64 KiB of RAM at 0xFF0000, and on the jump command it writes
// the RAM up to the last byte stored into the file named by its argument and exits.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace linkunit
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

        const int O_RDWR_NOCTTY = 0x102;
        const int EINTR = 4;

        [DllImport("libc")] static extern int posix_openpt(int flags);
        [DllImport("libc")] static extern int grantpt(int fd);
        [DllImport("libc")] static extern int unlockpt(int fd);
        [DllImport("libc")] static extern IntPtr ptsname(int fd);
        [DllImport("libc")] static extern int open(string path, int flags);
        [DllImport("libc")] static extern int close(int fd);
        [DllImport("libc", SetLastError = true)] static extern nint read(int fd, byte[] buf, nint count);
        [DllImport("libc", SetLastError = true)] static extern nint write(int fd, byte[] buf, nint count);

        static int master;

        static int Main(string[] args)
        {
            master = posix_openpt(O_RDWR_NOCTTY);
            if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0)
            {
                Console.WriteLine("ERROR: no pseudo-terminal");
                return 1;
            }
            string slave_name = Marshal.PtrToStringAnsi(ptsname(master));
            Console.WriteLine(slave_name);
            // Reads wait until a loader has opened the terminal and fail (EIO) once it has closed it again.
            // SIGTERM says that the command has ended: opening and closing the terminal here lets the unit
            // read what is left and end even where the command never opened it.
            using PosixSignalRegistration term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, ctx =>
            {
                ctx.Cancel = true;
                close(open(slave_name, O_RDWR_NOCTTY));
            });

            byte[] ram = new byte[0x10000];
            int addr = SEGA_RAM_ADDR;
            int ram_end = 0;
            try
            {
                while (true)
                {
                    if (readBytes(1)[0] != CMD_NEW_CMD) continue;
                    byte cmd = readBytes(1)[0];
                    if (cmd == CMD_TEST)
                    {
                        writeByte(CMD_OK);
                    }
                    else if (cmd == CMD_SET_ADDR)
                    {
                        byte[] a = readBytes(4);
                        addr = a[0] << 24 | a[1] << 16 | a[2] << 8 | a[3];
                    }
                    else if (cmd == CMD_WRITE_DWORDS)
                    {
                        byte[] count = readBytes(2);
                        int size = (count[0] << 8 | count[1]) * 4;
                        readBytes(size).CopyTo(ram, addr - SEGA_RAM_ADDR);
                        addr += size;
                        ram_end = Math.Max(ram_end, addr - SEGA_RAM_ADDR);
                        writeByte(CMD_OK);
                    }
                    else if (cmd == CMD_JMP_TO_RAM_APP)
                    {
                        File.WriteAllBytes(args[0], ram[..ram_end]);
                        Console.WriteLine("jump to 0x" + SEGA_RAM_ADDR.ToString("X6") + ", " + ram_end + " bytes");
                        return 0;
                    }
                }
            }
            catch (EndOfStreamException)
            {
                Console.WriteLine("ERROR: line closed before the jump command");
                return 1;
            }
        }

        private static byte[] readBytes(int count)
        {
            byte[] buff = new byte[count];
            byte[] one = new byte[1];
            for (int i = 0; i < count; )
            {
                if (read(master, one, 1) == 1)
                {
                    buff[i++] = one[0];
                }
                else if (Marshal.GetLastPInvokeError() != EINTR)
                {
                    throw new EndOfStreamException();
                }
            }
            return buff;
        }

        private static void writeByte(byte data)
        {
            byte[] buff = new byte[1];
            buff[0] = data;
            write(master, buff, 1);
        }
    }
}
