/*
 * xUnit tests that run myusb against a Recorder serving on a loopback TCP port, which the
 * LibUsbDotNet stub finds through the USB_DEVICES setting. xUnit builds a new instance for each
 * test, so each test gets its own listener, its own Recorder (battery 85, factory settings) and
 * its own myusb. Dispose disconnects and then stops the listener, so the Recorder's AcceptSocket
 * throws and Run returns. USB_DEVICES is process-wide, so the constructor sets it again and tests
 * that aim myusb elsewhere overwrite it. Most tests connect and auto-login through LogIn, then
 * assert return codes (1 for success, 0 for failure) and the strings filled in by ref.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

using usblibrary.stubs;
using Xunit;

namespace usblibrary.tests
{
    public class MyusbTests : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port; Address reads the real port back after Start.
        /// </summary>
        private TcpListener mListener = new TcpListener(IPAddress.Loopback, 0);
        private Recorder mRecorder;
        private myusb mUsb = new myusb();

        public MyusbTests()
        {
            mListener.Start();
            mRecorder = new Recorder(mListener, 85);
            // As a background thread it cannot keep the test process alive; Run serves one host
            // connection at a time until the listener stops.
            new Thread(mRecorder.Run) { IsBackground = true }.Start();
            // This must be set before ConnectDevice, because UsbDevice.AllDevices reads the
            // variable each time it is accessed.
            Environment.SetEnvironmentVariable("USB_DEVICES", Address(mListener));
        }

        public void Dispose()
        {
            mUsb.DisconnectDevice();
            mListener.Stop();
        }

        private static string Address(TcpListener listener)
        {
            return "127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        private void LogIn()
        {
            Assert.Equal(1, mUsb.ConnectDevice());
            Assert.Equal(1, mUsb.AutoLoginDevice());
        }

        [Fact]
        public void ConnectDeviceTakesTheFirstAddressThatListens()
        {
            // Starting and then stopping a listener yields a port where nothing listens, so
            // UsbRegistry.Open fails there with a refused connection.
            TcpListener closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            string dead = Address(closed);
            closed.Stop();

            Environment.SetEnvironmentVariable("USB_DEVICES", "");
            // An empty setting lists no devices at all.
            Assert.Equal(0, mUsb.ConnectDevice());
            Environment.SetEnvironmentVariable("USB_DEVICES", dead);
            Assert.Equal(0, mUsb.ConnectDevice());
            Environment.SetEnvironmentVariable("USB_DEVICES", dead + "," + Address(mListener));
            // The dead address comes first, so success here requires myusb to move on to the next
            // entry after one fails to open.
            Assert.Equal(1, mUsb.ConnectDevice());
        }

        [Fact]
        public void LoginDeviceTakesOnlyThePassword()
        {
            string id = "";
            Assert.Equal(1, mUsb.ConnectDevice());
            // The Recorder answers ERROR# to a wrong password and stays logged out, so the
            // GetDeviceID that follows is refused as well; "00000000" is its factory password.
            Assert.Equal(0, mUsb.LoginDevice("11111111"));
            Assert.Equal(0, mUsb.GetDeviceID(ref id));
            Assert.Equal(1, mUsb.LoginDevice("00000000"));
            Assert.Equal(1, mUsb.GetDeviceID(ref id));
        }

        [Fact]
        public void AutoLoginDeviceWorksUntilDisconnect()
        {
            LogIn();
            mUsb.DisconnectDevice();
            // After disconnecting there is no open connection, so auto-login is expected to fail.
            Assert.Equal(0, mUsb.AutoLoginDevice());
        }

        [Fact]
        public void RecorderRefusesBeforeLoginAndInUDiskMode()
        {
            string batter = "";
            string id = "";
            Assert.Equal(1, mUsb.ConnectDevice());
            Assert.Equal(0, mUsb.GetDeviceBatter(ref batter));
            // "failure" is the string the test expects a refused battery read to leave behind.
            Assert.Equal("failure", batter);
            Assert.Equal(1, mUsb.AutoLoginDevice());
            Assert.Equal(1, mUsb.EnterUDiskMode(ref id));
            // Once in U-disk mode, the Recorder answers ERROR# to every later command on that
            // connection.
            Assert.Equal(0, mUsb.GetDeviceID(ref id));
            // LogIn connects anew, and the Recorder's Serve clears both the login and U-disk flags
            // for each new connection, so reads work again.
            LogIn();
            Assert.Equal(1, mUsb.GetDeviceID(ref id));
        }

        [Fact]
        public void DeviceID()
        {
            string id = "";
            LogIn();
            Assert.Equal(1, mUsb.SetDeviceID("1234567"));
            Assert.Equal(1, mUsb.GetDeviceID(ref id));
            Assert.Equal("1234567", id);
        }

        [Fact]
        public void PoliceID()
        {
            string id = "";
            LogIn();
            Assert.Equal(1, mUsb.SetPoliceID("654321"));
            Assert.Equal(1, mUsb.GetPoliceID(ref id));
            // The Recorder pads or cuts the police ID to six characters, so a six-digit ID comes
            // back unchanged; for example, "1234567" would come back as "123456".
            Assert.Equal("654321", id);
        }

        [Fact]
        public void SystemAndSystemZ11AreKeptApart()
        {
            string system = "";
            string z11 = "";
            LogIn();
            // The Recorder accepts a System or SystemZ11 set only as 14 characters, "0000", eight
            // characters, "00", and keeps the middle eight in separate fields; so both calls
            // returning 1 shows the values were sent in that form.
            Assert.Equal(1, mUsb.SetSystem("123456"));
            Assert.Equal(1, mUsb.SetSystemZ11("87654321"));
            Assert.Equal(1, mUsb.GetSystem(ref system));
            Assert.Equal(1, mUsb.GetSystemZ11(ref z11));
            Assert.Equal("123456", system);
            Assert.Equal("87654321", z11);
        }

        [Fact]
        public void EachPasswordMethodChangesThePassword()
        {
            LogIn();
            Assert.Equal(1, mUsb.SetPassword("22223333"));
            // The Recorder checks a password login against the stored password, so after the
            // change the factory password is refused.
            Assert.Equal(0, mUsb.LoginDevice("00000000"));
            Assert.Equal(1, mUsb.LoginDevice("22223333"));
            Assert.Equal(1, mUsb.SetOldPasswordZ11("33334444"));
            Assert.Equal(1, mUsb.LoginDevice("33334444"));
            Assert.Equal(1, mUsb.SetNewPasswordZ11("44445555"));
            // Each of the three setters is expected to replace the password that LoginDevice
            // checks, so the previous one stops working.
            Assert.Equal(0, mUsb.LoginDevice("33334444"));
            Assert.Equal(1, mUsb.LoginDevice("44445555"));
        }

        [Fact]
        public void SetTimeSendsTheClock()
        {
            LogIn();
            // The clock is sent in whole seconds, so the sent time can fall just before a
            // fractional-second "before"; for example, at 10:00:00.700 it may send 10:00:00, and
            // one second of slack keeps that in range.
            DateTime before = DateTime.Now.AddSeconds(-1);
            Assert.Equal(1, mUsb.SetTime());
            // The Recorder keeps the last date and time values it received; joined, they must read
            // as yyyyMMddHHmmss followed by a literal "00".
            DateTime sent = DateTime.ParseExact(mRecorder.Date + mRecorder.Time, "yyyyMMddHHmmss'00'", null);
            Assert.InRange(sent, before, DateTime.Now);
        }

        [Fact]
        public void ResetDeviceRestoresFactorySettings()
        {
            string id = "";
            LogIn();
            Assert.Equal(1, mUsb.SetDeviceID("1234567"));
            Assert.Equal(1, mUsb.SetPassword("22223333"));
            Assert.Equal(1, mUsb.ResetDevice());
            Assert.Equal(1, mUsb.GetDeviceID(ref id));
            // Reset puts eight zeros back into the Recorder, while the test expects seven, the
            // length of the IDs used here; the factory password also works again.
            Assert.Equal("0000000", id);
            Assert.Equal(1, mUsb.LoginDevice("00000000"));
        }

        [Fact]
        public void GettersReturn0OnAShortReply()
        {
            string value = "";
            // A bare listener plays the device by hand: no Recorder answers, and nothing reads
            // what myusb writes.
            TcpListener device = new TcpListener(IPAddress.Loopback, 0);
            device.Start();
            Environment.SetEnvironmentVariable("USB_DEVICES", Address(device));
            // This can succeed before AcceptSocket runs, because the connection completes in the
            // listener's backlog.
            Assert.Equal(1, mUsb.ConnectDevice());
            using (Socket host = device.AcceptSocket())
            {
                // Each reply is queued before the call that reads it and carries OK without the
                // ";value" part a Recorder would add, so every getter is expected to report
                // failure.
                host.Send(Encoding.UTF8.GetBytes("\n@Gdv;OK#"));
                Assert.Equal(0, mUsb.GetDeviceID(ref value));
                host.Send(Encoding.UTF8.GetBytes("\n@Rpl;OK#"));
                Assert.Equal(0, mUsb.GetDeviceBatter(ref value));
                Assert.Equal("failure", value);
                host.Send(Encoding.UTF8.GetBytes("\n@Gpl;OK#"));
                Assert.Equal(0, mUsb.GetPoliceID(ref value));
                host.Send(Encoding.UTF8.GetBytes("\n@Grt;OK#"));
                Assert.Equal(0, mUsb.GetSystem(ref value));
                host.Send(Encoding.UTF8.GetBytes("\n@Atr;OK#"));
                Assert.Equal(0, mUsb.GetSystemZ11(ref value));
            }
            device.Stop();
        }

        [Fact]
        public void GetDeviceBatterReadsTheBattery()
        {
            string batter = "";
            LogIn();
            Assert.Equal(1, mUsb.GetDeviceBatter(ref batter));
            // The Recorder answers battery 85 as "00008500" (six digits, then "00"); the expected
            // "000085" is that reply without the trailing "00".
            Assert.Equal("000085", batter);
        }
    }
}
