// Stand-in for the NFC device, not the device's own code: a card program for Debian's vsmartcard-vpcd,
// the virtual PC/SC reader that pcscd serves as "Virtual PCD 00 00". It connects to vpcd on
// 127.0.0.1:35963 and answers READ BINARY (FF B0 00 page 04) and UPDATE BINARY (FF D6 00 page 04 data)
// on 256 pages of 4 bytes. Page FF takes the lock commands that Manager/NFC.cs sends.
//
// Usage: NfcDevice <password> [<page in hex>=<4 bytes in hex> ...], e.g. NfcDevice 4660 DA=002A0000 DC=534E3132
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;

namespace NfcDevice
{
    internal class Program
    {
        // The ATR of a contactless storage card (PC/SC part 3), as a PC/SC reader builds it
        private static readonly byte[] ATR = { 0x3B, 0x8F, 0x80, 0x01, 0x80, 0x4F, 0x0C, 0xA0, 0x00, 0x00, 0x03, 0x06, 0x03, 0x00, 0x03, 0x00, 0x00, 0x00, 0x00, 0x68 };
        private const byte VPCD_CTRL_ATR = 4;
        private static readonly byte[] OK = { 0x90, 0x00 };

        private static readonly byte[][] pages = Enumerable.Range(0, 256).Select(_ => new byte[4]).ToArray();
        private static int password;
        private static bool locked;

        private static void Main(string[] args)
        {
            password = int.Parse(args[0]);
            foreach (string page in args.Skip(1))
            {
                string[] parts = page.Split('=');
                pages[Convert.ToByte(parts[0], 16)] = Convert.FromHexString(parts[1]);
            }

            using TcpClient client = new TcpClient("127.0.0.1", 35963);
            NetworkStream stream = client.GetStream();
            byte[] header = new byte[2];
            try
            {
                while (true)
                {
                    stream.ReadExactly(header);
                    byte[] message = new byte[(header[0] << 8) | header[1]];
                    stream.ReadExactly(message);
                    // A 1-byte message is power off, power on, reset (no answer) or a request of the ATR
                    byte[] answer = message.Length == 1 ? (message[0] == VPCD_CTRL_ATR ? ATR : null) : Answer(message);
                    if (answer != null)
                        stream.Write(new[] { (byte)(answer.Length >> 8), (byte)answer.Length }.Concat(answer).ToArray());
                }
            }
            catch (EndOfStreamException)
            {
                // vpcd closed the connection: the card is gone
            }
        }

        private static byte[] Answer(byte[] apdu)
        {
            bool read = apdu.Length == 5 && apdu[0] == 0xFF && apdu[1] == 0xB0 && apdu[2] == 0x00 && apdu[4] == 0x04;
            bool update = apdu.Length == 9 && apdu[0] == 0xFF && apdu[1] == 0xD6 && apdu[2] == 0x00 && apdu[4] == 0x04;
            byte page = apdu[3];
            if (read)
                return pages[page].Concat(OK).ToArray();
            if (!update)
                return new byte[] { 0x6D, 0x00 };
            byte[] value = apdu.Skip(5).ToArray();
            if (page == 0xFF)
            {
                WriteLockPage(value);
                return OK;
            }
            if (locked)
                return new byte[] { 0x69, 0x82 };
            pages[page] = value;
            return OK;
        }

        // 0F 00 <password>: lock; FF 00 <password>: unlock; then the page reads AA 0A 00 00 if the password
        // was right, EE 0E 00 00 if not. F0 00 00 00 (load the parameters) leaves it reading 00 00 00 00.
        private static void WriteLockPage(byte[] value)
        {
            if ((value[0] == 0x0F || value[0] == 0xFF) && value[1] == 0x00)
            {
                bool right = ((value[2] << 8) | value[3]) == password;
                if (right)
                    locked = value[0] == 0x0F;
                pages[0xFF] = right ? new byte[] { 0xAA, 0x0A, 0x00, 0x00 } : new byte[] { 0xEE, 0x0E, 0x00, 0x00 };
            }
            else if (value.SequenceEqual(new byte[] { 0xF0, 0x00, 0x00, 0x00 }))
                pages[0xFF] = new byte[4];
            else
                pages[0xFF] = value;
        }
    }
}
