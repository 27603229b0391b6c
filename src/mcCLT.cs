/*
 * Announces the local host on a multicast group by sending two fixed-size UDP datagrams from a
 * background thread. The constructor records the host name and an IPv4 address of this machine,
 * and keeps the caller's endpoints and socket. cltStart runs ThreadProc, which sends a version-1
 * packet, waits two seconds, sends a version-2 packet, waits again and ends. Each send rebuilds
 * the shared buf and bbuf fields, and fill_NAS writes the body into bbuf.
 */
using System;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.ByteBuffer;

namespace QL2
{
    class mcCLT
    {
        String localHostName;
        String localIpAddr;
        byte[] buf;
        /// <summary>
        /// Size of every outgoing datagram, because fill_NAS pads the body with zero bytes up to
        /// this length.
        /// </summary>
        int MAX_SIZE = 2000;

        ByteBuffer bbuf;
        Socket ms;
        IPEndPoint iep , multiep;

        public String HostName => localHostName;
        public String IpAddr => localIpAddr;
        /// <summary>
        /// Sent as raw ASCII bytes, with no length prefix, as the whole body of a version-2 packet.
        /// </summary>
        String T_CODES = "CyleRixMcasT";

        Int32 nas_ver = 1;
        public mcCLT(IPEndPoint clt_multiep, IPEndPoint clt_iep, Socket clt_ms)
        {
            localHostName = Dns.GetHostName();
            IPHostEntry ipEntry = Dns.GetHostEntry(localHostName);
            // IPv6 entries are skipped. When there are several IPv4 addresses the last one in the
            // list wins, and localIpAddr stays null if there is none.
            foreach (IPAddress addr in ipEntry.AddressList)
            {
                if (addr.AddressFamily == AddressFamily.InterNetworkV6)
                {
                    continue;
                }
                if (addr.AddressFamily == AddressFamily.InterNetwork)
                {
                    localIpAddr = addr.ToString();
                }
            }

            multiep = clt_multiep;
            iep = clt_iep;
            ms = clt_ms;
        }

        Thread clt_thread;
        public void cltStart()
        {
            stopped = false;
            clt_thread = new Thread(new ThreadStart(ThreadProc));
            clt_thread.IsBackground = true;
            clt_thread.Start();
        }

        bool stopped;
        void ThreadProc()
        {
            // The body runs once: stopped is set at its end, so the thread sends one packet of
            // each version and then exits.
            while (!stopped)
            {
                cltSendNAS1();
                Thread.Sleep(2000);

                cltSendNAS2();
                Thread.Sleep(2000);
                stopped = true;
            }
        }

        /// <summary>
        /// Waits for the announcement thread, which ends about four seconds after cltStart.
        /// cltStart must have been called first, since clt_thread is null until then.
        /// </summary>
        public void Terminate()
        {
            if (clt_thread.IsAlive)
                clt_thread.Join();
        }

        private void cltSendNAS1()
        {
            // A fresh buffer for each send, so the padding loop in fill_NAS starts from an empty
            // length.
            buf = new byte[MAX_SIZE];
            bbuf = new ByteBuffer(buf);
            bbuf.SetLength(0);
            nas_ver = 1;
            fill_NAS(nas_ver);
            bbuf.PushByte(0, 0x01);

            buf = bbuf.ToByteArray();
            ms.SendTo(buf, SocketFlags.None, multiep);
        }

        private void cltSendNAS2()
        {
            buf = new byte[MAX_SIZE];
            bbuf = new ByteBuffer(buf);
            bbuf.SetLength(0);
            nas_ver = 2;
            fill_NAS(nas_ver);

            buf = bbuf.ToByteArray();
            ms.SendTo(buf, SocketFlags.None, multiep);
        }

        public void fill_NAS(Int32 ver)
        {
            // Version-1 body: a zero byte, then seven strings, each written as a one-byte length
            // followed by its ASCII bytes.
            if (ver == 1)
            {
                // Version
                String ad_product_ver = "14.0-b16";
                // Vendor
                String ad_product_ven = "Sun Microsystems Inc.";
                // Mach Type
                String ad_mach_type = "x86";
                // OS Name
                String ad_os_name = "Windows XP";
                // OS Version
                String ad_os_ver_num = "5.1";

                String ad_hn = localHostName;
                String ad_bach_ver = "1.0";


                bbuf.PushByte(0x00);
                bbuf.PushByte(Convert.ToByte(ad_product_ver.Length));
                bbuf.PushByteArray(Encoding.ASCII.GetBytes(ad_product_ver));

                bbuf.PushByte(Convert.ToByte(ad_product_ven.Length));
                bbuf.PushByteArray(Encoding.ASCII.GetBytes(ad_product_ven));

                bbuf.PushByte(Convert.ToByte(ad_mach_type.Length));
                bbuf.PushByteArray(Encoding.ASCII.GetBytes(ad_mach_type));

                bbuf.PushByte(Convert.ToByte(ad_os_name.Length));
                bbuf.PushByteArray(Encoding.ASCII.GetBytes(ad_os_name));

                bbuf.PushByte(Convert.ToByte(ad_os_ver_num.Length));
                bbuf.PushByteArray(Encoding.ASCII.GetBytes(ad_os_ver_num));

                // Convert.ToByte throws OverflowException for a host name longer than 255
                // characters, so the send fails for such a host.
                bbuf.PushByte(Convert.ToByte(ad_hn.Length));
                bbuf.PushByteArray(Encoding.ASCII.GetBytes(ad_hn));

                bbuf.PushByte(Convert.ToByte(ad_bach_ver.Length));
                bbuf.PushByteArray(Encoding.ASCII.GetBytes(ad_bach_ver));

            }
            else if (ver == 2)
            {
                bbuf.PushByteArray(Encoding.ASCII.GetBytes(T_CODES));
            }
            // Zero padding from the current length up to MAX_SIZE. If the body already reaches
            // MAX_SIZE, nothing is added.
            for (int count = bbuf.Length; count < MAX_SIZE; count++)
            {
                bbuf.PushByte(0x00);
            }
        }
    }
}
