/*
 * Listens on a multicast socket for host announcements and keeps a short list of the hosts that
 * qualify. svrStart runs ThreadProcSvr on a background thread, which receives each datagram into
 * the shared buf and hands it to pktDecode. pktDecode walks bbuf through nested length-prefixed
 * records by way of appMgrInfoDecode, appInfoDecode, launchInfoDecode, paramInfoDecode and
 * ethInfoDecode, each of which advances the same cursor. Qualifying announcements go to addHost,
 * which fills hosts and count. IPS and IPSCnt expose that list to callers on other threads, and
 * Terminate stops the loop by closing the socket.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.ByteBuffer;
using System.Threading;

namespace QL2
{
    internal class mcSVR
    {
        byte[] buf;
        int MAX_SIZE = 2000;
        /// <summary>
        /// Capacity of hosts. addHost drops new entries once count reaches this value.
        /// </summary>
        int MAX_LISTS = 20;

        ByteBuffer bbuf;
        Socket ms;
        IPEndPoint iep, multiep;

        public Boolean Status
        {
            // svrStart must have run first, since svr_thread is null until then.
            get
            {
                if (svr_thread.IsAlive)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }
        public int IPSCnt
        {
            get
            {
                return count;
            }
        }
        public String[] IPS
        {
            get
            {
                // Returns the live array, not a copy. Slots past IPSCnt hold null.
                return hosts;
            }
        }
        Thread svr_thread;

        public mcSVR(IPEndPoint svr_multiep, IPEndPoint svr_iep, Socket svr_ms)
        {
            multiep = svr_multiep;
            iep = svr_iep;
            ms = svr_ms;
            hosts = new string[MAX_LISTS];
        }

        public void svrStart()
        {
            stopped = false;
            svr_thread = new Thread(new ThreadStart(ThreadProcSvr));
            svr_thread.IsBackground = true;
            svr_thread.Start();
        }
        bool stopped;
        void ThreadProcSvr()
        {
            // ReceiveFrom needs a ref EndPoint, and it overwrites this with each sender's address.
            EndPoint epSender = multiep;
            // One buffer is reused for every datagram, and pktDecode reads from it through bbuf.
            buf = new byte[MAX_SIZE];
            while (stopped == false)
            {
                try
                {
                    // After Terminate has set stopped and closed the socket, this blocked call
                    // throws, and the filter below turns that into a normal exit. Any other
                    // receive failure is not caught here.
                    ms.ReceiveFrom(buf, ref epSender);
                }
                catch (Exception ex) when (stopped && (ex is SocketException || ex is ObjectDisposedException))
                {
                    break;
                }

                try
                {
                    pktDecode();
                }
                catch (Exception ex) when (ex is IndexOutOfRangeException || ex is ArgumentException
                    || ex is OverflowException || ex is EndOfStreamException)
                {
                    // malformed announcement: skip it and keep listening
                    continue;
                }
            }
        }


        public void Terminate()
        {
            // stopped must be set before Close. The exception that Close causes in the blocked
            // ReceiveFrom is treated as shutdown only when stopped is already true.
            stopped = true;

            // Closes the socket that was passed to the constructor, so the caller cannot reuse it
            // after this.
            ms.Close();

            if (svr_thread.IsAlive)
                svr_thread.Join();
        }
        private void pktDecode()
        {
            // Decoding always starts at the beginning of buf, for whichever datagram was received
            // last.
            bbuf = new ByteBuffer(buf);
            Int32 i = 0;
            String hn = null;
            Boolean pNASmanager = false;
            String ip = null;
            Boolean flag = true;
            Boolean found = false;
            Int32 len = 0;
            Boolean isNas2 = false;

            len = bbuf.PopByte();

            // A first byte of 0x0F marks a version-2 packet. Any other value means version 1,
            // whose five length-prefixed reserved fields are skipped next.
            if (len == 0x0F)
            {
                isNas2 = true;
            }
            else
            {
                isNas2 = false;
            }
            if (isNas2 == false)
            {
                //reserved data
                for (i = 0; i < 5; i++)
                {
                    len = bbuf.PopByte();
                    bbuf.SetPosition(bbuf.Position + len);
                }
            }
            // T-code
            len = bbuf.PopByte();
            // The T-code text is what addHost records as the host name.
            byte[] b = bbuf.PopByteArray(len);
            hn = Encoding.ASCII.GetString(b, 0, len);
            if (isNas2 == false)
            {
                //Reserved Data
                len = bbuf.PopByte();
                bbuf.SetPosition(bbuf.Position + len);
                // app Manager Status Info Data
                len = bbuf.PopByte();
                // Every app-manager record is decoded even after a match, because each call is
                // what moves the cursor past that record. found turns true at the first record
                // whose vendor matches and then stays true.
                if (len > 0)
                {
                    for (i = 0; i < len; i++)
                    {
                        pNASmanager = appMgrInfoDecode();
                        if (flag)
                        {
                            if (pNASmanager)
                            {
                                found = true;
                                flag = false;
                            }
                        }
                    }
                }
                // Link command ID
                len = (Int32)bbuf.PopUInt();
                // Play Program command ID
                len = (Int32)bbuf.PopUInt();
                // On/Off
                bbuf.PopLong();
            }
            else
            {
                // Version-2 announcements always qualify, with no vendor check.
                found = true;
            }

            // NIC Status Info Data
            len = bbuf.PopByte();
            // Every NIC record is decoded to keep the cursor aligned, but only the first NIC's
            // address is added. For example, a qualifying packet that lists three NICs adds one
            // entry, using the first IP.
            for (i = 0; i < len; i++)
            {
                ip = ethInfoDecode(found);
                if (found && i == 0)
                {
                    addHost(ip, hn, isNas2);
                }
            }
        }

        /// <summary>
        /// Skips one app-manager record and reports whether its vendor field equals proNAS,
        /// ignoring case. An empty vendor yields false. Nested application records are consumed
        /// through appInfoDecode.
        /// </summary>
        public Boolean appMgrInfoDecode()
        {
            byte i, len, cnt;
            String vendor = null;
            byte[] buffer;
            Boolean found = false;

            // application Name
            len = bbuf.PopByte();
            bbuf.SetPosition(bbuf.Position + len);		    // Application Name

            // Version
            len = bbuf.PopByte();
            if (len > 0)
                bbuf.SetPosition(bbuf.Position + len);	    // Version

            // Vendor
            len = bbuf.PopByte();
            if (len > 0)
            {
                buffer = bbuf.PopByteArray(len);
                vendor = Encoding.ASCII.GetString(buffer, 0, len);
            }
            else
            vendor = "";
            
            if (vendor.Equals("proNAS", StringComparison.OrdinalIgnoreCase ))
            {
                found = true;
            }
            else
            {
                found = false;
            }

            // install_path
            len = bbuf.PopByte();
            bbuf.SetPosition(bbuf.Position + len);	        // install_path

            // Count of nested application records. Each one must be consumed before the cursor
            // reaches the reserved tail.
            cnt = bbuf.PopByte();
            for (i = 0; i < cnt; i++)
            {
                appInfoDecode();
            }

            // Every record level ends with three reserved bytes and a length-prefixed vendor_data
            // block.
            bbuf.SetPosition(bbuf.Position + 3);		    // reserved
            len = bbuf.PopByte();
            bbuf.SetPosition(bbuf.Position + len);			// vendor_data
            return found;
        }

        /// <summary>
        /// Skips one application record, together with its launch records through launchInfoDecode.
        /// Nothing is kept.
        /// </summary>
        public void appInfoDecode()
        {
            byte i, len, cnt;

            // name
            len = bbuf.PopByte();
            bbuf.SetPosition(bbuf.Position + len);

            // version
            len = bbuf.PopByte();
            if (len > 0)
                bbuf.SetPosition(bbuf.Position + len);

            // title
            len = bbuf.PopByte();
            if (len > 0)
                bbuf.SetPosition(bbuf.Position + len);

            // JAR
            len = bbuf.PopByte();
            bbuf.SetPosition(bbuf.Position + len);

            cnt = bbuf.PopByte();
            for (i = 0; i < cnt; i++)
            {
                launchInfoDecode();
            }

            bbuf.SetPosition(bbuf.Position + 3);		    // reserved
            len = bbuf.PopByte();                           // vendor_data len
            bbuf.SetPosition(bbuf.Position + len);			// vendor_data
        }

        /// <summary>
        /// Skips one launch record and its parameter records through paramInfoDecode.
        /// </summary>
        public void launchInfoDecode()
        {
            byte i, len, cnt;

            // launch path
            len = bbuf.PopByte();
            bbuf.SetPosition(bbuf.Position + len);

            // juice port
            len = bbuf.PopByte();
            if (len > 0)
                bbuf.SetPosition(bbuf.Position + len);

            // total juice byte
            len = bbuf.PopByte();
            if (len > 0)
                bbuf.SetPosition(bbuf.Position + len);

            // address
            len = bbuf.PopByte();
            bbuf.SetPosition(bbuf.Position + len);

            cnt = bbuf.PopByte();
            for (i = 0; i < cnt; i++)
            {
                paramInfoDecode();
            }

            bbuf.SetPosition(bbuf.Position + 3);		    // reserved
            len = bbuf.PopByte();                           // vendor_data len
            bbuf.SetPosition(bbuf.Position + len);			// vendor_data
        }

        /// <summary>
        /// Skips one parameter record: four length-prefixed fields, a count byte, then the reserved
        /// tail.
        /// </summary>
        public void paramInfoDecode()
        {
            byte i, len, cnt;

            // name
            len = bbuf.PopByte();
            bbuf.SetPosition(bbuf.Position + len);

            // type
            len = bbuf.PopByte();
            if (len > 0)
                bbuf.SetPosition(bbuf.Position + len);

            // priority
            len = bbuf.PopByte();
            if (len > 0)
                bbuf.SetPosition(bbuf.Position + len);

            // value
            len = bbuf.PopByte();
            bbuf.SetPosition(bbuf.Position + len);

            cnt = bbuf.PopByte();
            for (i = 0; i < cnt; i++)
            {
            }

            bbuf.SetPosition(bbuf.Position + 3);		    // reserved
            len = bbuf.PopByte();                           // vendor_data len
            bbuf.SetPosition(bbuf.Position + len);			// vendor_data 
        }


        /// <summary>
        /// Reads one NIC record and returns its address as ASCII text. The name and description are
        /// skipped, one byte is read and discarded, and the next byte gives the length of the
        /// address.
        /// </summary>
        public String ethInfoDecode(bool b)
        {
            byte len;
            String ipaddr = null;

            len = bbuf.PopByte();
            bbuf.SetPosition(bbuf.Position + len); 	// Eth name
            len = bbuf.PopByte();
            bbuf.SetPosition(bbuf.Position + len); 	// Eth Desc
            len = bbuf.PopByte();
            len = bbuf.PopByte();			// len
            byte[] buffer = bbuf.PopByteArray(len);
            ipaddr = Encoding.ASCII.GetString(buffer, 0, len);
            bbuf.SetPosition(bbuf.Position + len);

            return ipaddr;
        }

        String[] hosts;
        Int32 count;

        public void addHost(String ip, String hn, Boolean isNas2)
        {
            Int32 i;
            String htmp = null;

            // Entries take the form ip:hostname:version. For example, IP A and host B from a
            // version-2 packet give A:B:2, so a host that announces both versions takes two slots.
            htmp = ip + ":";
            htmp += hn;
            htmp += ":";
            if (isNas2)
            {
                htmp += "2";
            }
            else
            {
                htmp += "1";
            }
            // The duplicate check ignores case and scans every slot. Null slots never match.
            for (i = 0; i < MAX_LISTS; i++)
            {
                if (htmp.Equals(hosts[i],StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
            }
            // Once the list is full, new hosts are dropped without notice.
            if (count >= MAX_LISTS)
            {
                return;
            }
            hosts[count] = htmp;
            count++;
        }
    }
}
