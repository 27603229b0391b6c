/*
 * These tests drive a shown MainForm while NasDevice multicasts announcements for three devices on
 * a background thread. They check the host labels and the device buttons, then what clicking each
 * button leaves in the status box. The single form lives for the whole fixture and is shared by
 * every test.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using NUnit.Framework;
using QL2.Stubs;

namespace QL2.Tests
{
    // Discovery and connect through the program as it starts: one MainForm, found devices announced by NasDevice.
    [TestFixture, RequiresSTA]
    public class MainFormTests
    {
        MainForm form;

        [TestFixtureSetUp]
        public void StartWithDevices()
        {
            // The entries come in triples of address, host name and version, so NasDevice builds
            // three packets, and the third gives a host name instead of an IPv4 address.
            string[] devices = { "127.0.0.5", "nas-one", "1", "127.0.0.6", "nas-two", "2", "nas.local", "nas-bad", "2" };
            // A background thread lets the process exit without waiting out the 30-second
            // announcing loop.
            new Thread(() => NasDevice.Main(devices)) { IsBackground = true }.Start();
            form = new MainForm();
            form.Show();
        }

        [TestFixtureTearDown]
        public void Close()
        {
            form.Close();
        }

        Control Find(string name)
        {
            // With true, Find also searches nested controls, and Single throws unless exactly one
            // control has that name.
            return form.Controls.Find(name, true).Single();
        }

        string Click(string buttonText)
        {
            // Process.Start finds no browser here, and the program shows the error in a modal box.
            var closeBoxes = new System.Windows.Forms.Timer { Interval = 200 };
            // The timer ticks on the UI thread, including inside the modal box's own message loop,
            // and closes every form but the main one so PerformClick can return.
            closeBoxes.Tick += (s, e) =>
            {
                // ToList copies the forms first, because closing a form changes OpenForms during
                // the loop.
                foreach (Form open in Application.OpenForms.Cast<Form>().Where(f => f != form).ToList())
                    open.Close();
            };
            closeBoxes.Start();
            ((Button)Find("mch_tablelayoutpanel").Controls.Cast<Control>().Single(b => b.Text == buttonText)).PerformClick();
            closeBoxes.Stop();
            // The status text is read after the click has fully returned.
            return Find("status_textbox").Text;
        }

        [Test]
        public void DiscoveryListsEachDeviceWithThisHost()
        {
            Assert.AreEqual(Dns.GetHostName(), Find("Lhost_Content").Text);
            Assert.AreEqual(AddressFamily.InterNetwork, IPAddress.Parse(Find("Lip_Content").Text).AddressFamily);
            // Each button's text is the address, a newline and the host name, and AreEquivalent
            // ignores order.
            CollectionAssert.AreEquivalent(new[] { "127.0.0.5\nnas-one", "127.0.0.6\nnas-two", "nas.local\nnas-bad" },
                Find("mch_tablelayoutpanel").Controls.Cast<Control>().Select(b => b.Text));
        }

        [Test]
        public void ConnectToVersion2OpensWebUtility()
        {
            // The console is redirected so the URL the program writes during the click can be
            // checked, and it is restored before the asserts.
            TextWriter stdout = Console.Out;
            var printed = new StringWriter();
            Console.SetOut(printed);
            string status = Click("127.0.0.6\nnas-two");
            Console.SetOut(stdout);
            Assert.AreEqual("Connect to 127.0.0.6", status);
            StringAssert.Contains("http://127.0.0.6:3000", printed.ToString());
        }

        [Test]
        public void ConnectToVersion1WritesLaunchFile()
        {
            // The old file is removed so the read can only see what this click writes.
            File.Delete("proNAS.jnlp");
            Assert.AreEqual("Connect to 127.0.0.5", Click("127.0.0.5\nnas-one"));
            StringAssert.Contains("codebase=\"http://127.0.0.5/\"", File.ReadAllText("proNAS.jnlp"));
            File.Delete("proNAS.jnlp");
        }

        [Test]
        public void ConnectToNonIPv4AddressIsRefused()
        {
            Assert.AreEqual("Invalid address nas.local", Click("nas.local\nnas-bad"));
        }
    }
}
