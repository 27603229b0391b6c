// Stand-in for NAS devices on the LAN: multicasts, for each device named on the command line
// (address, host name, version 1 or 2), the announcement that QL2's mcSVR.pktDecode reads.
using System;
using System.ByteBuffer;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace QL2.Stubs
{
    public static class NasDevice
    {
        const int MAX_SIZE = 2000;
        const int ANNOUNCE_SECONDS = 30;

        // usage: NasDevice.exe ADDRESS HOSTNAME VERSION [ADDRESS HOSTNAME VERSION ...]
        public static void Main(string[] args)
        {
            byte[][] packets = new byte[args.Length / 3][];
            for (int i = 0; i < packets.Length; i++)
                packets[i] = Encode(args[3 * i + 1], Int32.Parse(args[3 * i + 2]), "proNAS", args[3 * i]);

            IPEndPoint group = new IPEndPoint(IPAddress.Parse("228.8.8.20"), 6789);
            using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                DateTime end = DateTime.Now.AddSeconds(ANNOUNCE_SECONDS);
                while (DateTime.Now < end)
                {
                    foreach (byte[] packet in packets)
                        socket.SendTo(packet, group);
                    Thread.Sleep(500);
                }
            }
        }

        /// <summary>
        /// One announcement: version 1 with a single manager entry of the given vendor, version 2
        /// with none; one NIC entry for each address.
        /// </summary>
        public static byte[] Encode(string hostName, int version, string vendor, params string[] addresses)
        {
            ByteBuffer bbuf = new ByteBuffer(new byte[MAX_SIZE]);
            bbuf.SetLength(0);
            if (version == 2)
            {
                bbuf.PushByte(0x0F);
                PushField(bbuf, hostName);
            }
            else
            {
                bbuf.PushByte(0x01);
                for (int i = 0; i < 5; i++)
                    PushField(bbuf, "");            // reserved
                PushField(bbuf, hostName);
                PushField(bbuf, "");                // reserved
                bbuf.PushByte(1);                   // manager count
                PushField(bbuf, "");                // application name
                PushField(bbuf, "");                // version
                PushField(bbuf, vendor);
                PushField(bbuf, "");                // install path
                bbuf.PushByte(0);                   // nested entries
                bbuf.PushByteArray(new byte[3]);    // reserved
                PushField(bbuf, "");                // vendor data
                bbuf.PushByteArray(new byte[4 + 4 + 8]);    // link and play command IDs, on/off
            }
            bbuf.PushByte(Convert.ToByte(addresses.Length));
            foreach (string address in addresses)
            {
                PushField(bbuf, "");                // NIC name
                PushField(bbuf, "");                // NIC description
                bbuf.PushByte(0);
                PushField(bbuf, address);
                bbuf.PushByteArray(new byte[address.Length]);
            }
            bbuf.SetLength(MAX_SIZE);
            return bbuf.ToByteArray();
        }

        static void PushField(ByteBuffer bbuf, string text)
        {
            bbuf.PushByte(Convert.ToByte(text.Length));
            bbuf.PushByteArray(Encoding.ASCII.GetBytes(text));
        }
    }
}
