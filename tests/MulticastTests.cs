/*
 * These tests send hand-built announcements to an mcSVR over loopback and read back its table of
 * found hosts. They also capture the two packets an mcCLT sends to a loopback receiver. Neither
 * side joins the multicast group.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using NUnit.Framework;
using QL2.Stubs;

namespace QL2.Tests
{
    // mcSVR and mcCLT on sockets of their own on 127.0.0.1, away from the multicast group.
    [TestFixture]
    public class MulticastTests
    {
        /// <summary>
        /// Listen binds port 0 so the system picks a free port, and passes that one endpoint to
        /// mcSVR twice along with the socket. It sends each announcement from a second socket 20 ms
        /// apart, and waits 300 ms so the last one is handled before Terminate. It returns the
        /// first IPSCnt entries of IPS, each written as address:host:version.
        /// </summary>
        static string[] Listen(params byte[][] announcements)
        {
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            var ep = (IPEndPoint)socket.LocalEndPoint;
            var svr = new mcSVR(ep, ep, socket);
            svr.svrStart();
            using (var device = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                foreach (byte[] announcement in announcements)
                {
                    device.SendTo(announcement, ep);
                    Thread.Sleep(20);
                }
            Thread.Sleep(300);
            svr.Terminate();
            return svr.IPS.Take(svr.IPSCnt).ToArray();
        }

        [Test]
        public void ListenerAcceptsProNASManagersAndVersion2Only()
        {
            // PRONAS is accepted and otherNAS dropped, so the vendor match ignores case. A
            // version-2 packet needs no manager entry, and both version-1 hosts are recorded with
            // version 1.
            CollectionAssert.AreEqual(new[] { "127.0.0.5:one:1", "127.0.0.6:two:1", "127.0.0.8:four:2" }, Listen(
                NasDevice.Encode("one", 1, "proNAS", "127.0.0.5"),
                NasDevice.Encode("two", 1, "PRONAS", "127.0.0.6"),
                NasDevice.Encode("three", 1, "otherNAS", "127.0.0.7"),
                NasDevice.Encode("four", 2, "", "127.0.0.8")));
        }

        [Test]
        public void ListenerRecordsOnlyTheFirstNic()
        {
            CollectionAssert.AreEqual(new[] { "127.0.0.5:one:1" },
                Listen(NasDevice.Encode("one", 1, "proNAS", "127.0.0.5", "127.0.0.6")));
        }

        [Test]
        public void ListenerKeepsEachHostOnceAndAtMostTwenty()
        {
            var announcements = Enumerable.Range(1, 21).Select(i => NasDevice.Encode("nas" + i, 2, "", "127.0.0." + i)).ToList();
            announcements.Insert(1, NasDevice.Encode("NAS1", 2, "", "127.0.0.1"));
            string[] hosts = Listen(announcements.ToArray());
            Assert.AreEqual(20, hosts.Length);
            Assert.AreEqual("127.0.0.2:nas2:2", hosts[1]);
            CollectionAssert.DoesNotContain(hosts, "127.0.0.21:nas21:2");
        }

        [Test]
        public void ListenerSkipsAnAnnouncementThatRunsPastItsEnd()
        {
            byte[] bad = NasDevice.Encode("one", 1, "proNAS", "127.0.0.5");
            // Every byte after the version byte becomes 0xFF, so each length prefix claims 255
            // bytes and the fields run past the 2000-byte packet. The server must drop this packet
            // and still accept the next one.
            for (int i = 1; i < bad.Length; i++)
                bad[i] = 0xFF;
            CollectionAssert.AreEqual(new[] { "127.0.0.6:two:2" }, Listen(bad, NasDevice.Encode("two", 2, "", "127.0.0.6")));
        }

        [Test]
        public void AnnouncerSendsVersion1ThenVersion2Packet()
        {
            using (var receiver = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                receiver.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                receiver.ReceiveTimeout = 6000;
                var ep = (IPEndPoint)receiver.LocalEndPoint;
                // The client gets the receiver's endpoint twice and an unbound socket of its own.
                // Even with Terminate called at once, two 2000-byte datagrams are expected within
                // the 6-second timeout.
                var clt = new mcCLT(ep, ep, socket);
                clt.cltStart();
                clt.Terminate();

                byte[] first = new byte[4000], second = new byte[4000];
                Assert.AreEqual(2000, receiver.Receive(first));
                Assert.AreEqual(2000, receiver.Receive(second));

                Assert.AreEqual(0x01, first[0]);
                string[] fields = new string[7];
                // This walks seven length-prefixed ASCII fields after the version byte. For
                // example, "14.0-b16" has length 8 at index 1, so the next length byte is at
                // 1+1+8=10.
                for (int i = 0, pos = 1; i < 7; pos += 1 + first[pos], i++)
                    fields[i] = Encoding.ASCII.GetString(first, pos + 1, first[pos]);
                CollectionAssert.AreEqual(new[] { "14.0-b16", "Sun Microsystems Inc.", "x86", "Windows XP", "5.1", Dns.GetHostName(), "1.0" }, fields);
                // The second packet opens with a 12-byte ASCII tag instead of a version byte.
                Assert.AreEqual("CyleRixMcasT", Encoding.ASCII.GetString(second, 0, 12));
            }
        }
    }
}
