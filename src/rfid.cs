/*
 * Drives a MIFARE reader through MasterRD.dll. Connect2Reader opens the serial port and sets the
 * map mode. GetCardSerial selects the card and keeps its SAK for checkpki and check4K. The object
 * and GIN methods authenticate a sector with key A and read or write 16-byte blocks. The static
 * mapMode decides which sector object 0 starts in.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace Accespack_Reader
{
    [StandardModule]
    internal sealed class rfid
    {
        /// <summary>
        /// An object spans two blocks: ID fills the first, Type is byte 0 of the second and Expires
        /// takes its other 15 bytes.
        /// </summary>
        public struct AuthObj
        {
            public string ID;
            public byte Type;
            public string Expires;
        }

        private const short icdev = 0;
        private const int baud = 115200;
        private const byte wakeAll = 0x52;
        private const byte keyModeA = 0x60;
        // First sector of the map: CASWA, Schlumberger, Schlumberger4K, SchlumbergerTemp.
        private static readonly int[] firstSector = new int[4] { 1, 2, 16, 3 };
        private static readonly byte[] keyA = new byte[6] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };
        /// <summary>
        /// Indexes firstSector; a value above 3 makes ObjectBlock throw.
        /// </summary>
        private static byte mapMode;
        /// <summary>
        /// SAK from the last select, reset by each GetCardSerial so that a failure leaves both card
        /// checks false.
        /// </summary>
        private static byte sak;

        [DllImport("MasterRD.dll")]
        private static extern int rf_init_com(int port, int baud);

        [DllImport("MasterRD.dll")]
        public static extern int rf_beep(short icdev, byte msec);

        [DllImport("MasterRD.dll")]
        private static extern int rf_request(short icdev, byte mode, ref short tagtype);

        [DllImport("MasterRD.dll")]
        private static extern int rf_anticoll(short icdev, byte bcnt, byte[] snr, ref byte len);

        [DllImport("MasterRD.dll")]
        private static extern int rf_select(short icdev, byte[] snr, byte len, ref byte sak);

        [DllImport("MasterRD.dll")]
        private static extern int rf_M1_authentication2(short icdev, byte mode, byte block, byte[] key);

        [DllImport("MasterRD.dll")]
        private static extern int rf_M1_read(short icdev, byte block, byte[] data, ref byte len);

        [DllImport("MasterRD.dll")]
        private static extern int rf_M1_write(short icdev, byte block, byte[] data);

        public static bool Connect2Reader(int mode)
        {
            setMode(checked((byte)mode));
            return rf_init_com(Conversions.ToInteger(My.MySettings.Default.port), baud) == 0;
        }

        public static void setMode(byte mode)
        {
            mapMode = mode;
        }

        public static byte getMapMode()
        {
            return mapMode;
        }

        public static string GetCardSerial()
        {
            short tagtype = 0;
            byte[] snr = new byte[4];
            byte len = 0;
            sak = 0;
            // Stops at the first nonzero status and returns an empty serial.
            if (rf_request(icdev, wakeAll, ref tagtype) != 0 || rf_anticoll(icdev, 4, snr, ref len) != 0 || rf_select(icdev, snr, len, ref sak) != 0)
            {
                return "";
            }
            // Example: UID bytes A1 00 00 00 give A1000000.
            return BitConverter.ToString(snr, 0, len).Replace("-", "");
        }

        public static bool checkpki()
        {
            return (sak & 0x20) != 0;
        }

        public static bool check4K()
        {
            return (sak & 0x10) != 0;
        }

        public static int ReadObject(short index, ref AuthObj ao)
        {
            byte[] id = new byte[16];
            byte[] data = new byte[16];
            byte len = 0;
            ao.ID = "";
            ao.Type = 0;
            ao.Expires = "";
            // Key A authentication of the first block also covers block + 1, which lies in the
            // same sector.
            byte block = ObjectBlock(index);
            int status = rf_M1_authentication2(icdev, keyModeA, block, keyA);
            if (status == 0)
            {
                status = rf_M1_read(icdev, block, id, ref len);
            }
            if (status == 0)
            {
                status = rf_M1_read(icdev, checked((byte)(block + 1)), data, ref len);
            }
            if (status == 0)
            {
                // Example: 0x03 followed by 2030-01-01 in the second block gives Type 3. On
                // failure the fields stay empty and the nonzero status is returned.
                ao.ID = BlockText(id, 0);
                ao.Type = data[0];
                ao.Expires = BlockText(data, 1);
            }
            return status;
        }

        public static bool WriteObject(short index, AuthObj ao)
        {
            // ID is cut to 16 characters and Expires to 15, so 2031-12-31T23:59:59 becomes
            // 2031-12-31T23:5. If the second write fails, the first block is already written.
            byte[] id = TextBlock(ao.ID, 0);
            byte[] data = TextBlock(ao.Expires, 1);
            data[0] = ao.Type;
            byte block = ObjectBlock(index);
            return rf_M1_authentication2(icdev, keyModeA, block, keyA) == 0 && rf_M1_write(icdev, block, id) == 0 && rf_M1_write(icdev, checked((byte)(block + 1)), data) == 0;
        }

        public static string getGIN()
        {
            byte[] data = new byte[16];
            byte len = 0;
            // Sector 0 is used whatever the map mode, and trailing whitespace is trimmed.
            if (rf_M1_authentication2(icdev, keyModeA, 1, keyA) != 0 || rf_M1_read(icdev, 1, data, ref len) != 0)
            {
                return "#Error";
            }
            return BlockText(data, 0).TrimEnd();
        }

        // First block of the sector that holds object index in the current map.
        private static byte ObjectBlock(short index)
        {
            // Sectors below 32 have 4 blocks, and later ones have 16, starting at block 128.
            // Example: mode 0, index 0 gives sector 1, block 4; sector 36 gives 128 + 4*16 = 192;
            // sector 40 would give 256 and throw OverflowException.
            int sector = checked(firstSector[mapMode] + index);
            return checked((byte)((sector < 32) ? (sector * 4) : (128 + (sector - 32) * 16)));
        }

        private static string BlockText(byte[] block, int start)
        {
            // Every NUL byte is dropped, not only the trailing ones.
            return Encoding.ASCII.GetString(block, start, 16 - start).Replace("\0", "");
        }

        private static byte[] TextBlock(string text, int start)
        {
            byte[] block = new byte[16];
            byte[] bytes = Encoding.ASCII.GetBytes(Strings.Left(text, 16 - start));
            Array.Copy(bytes, 0, block, start, bytes.Length);
            return block;
        }
    }
}
