// Stand-in for the USB recorder: serves myusb's commands on a TCP port, one host connection at a time,
// and prints each command it receives with its answer.
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace usblibrary.stubs
{
    public class Recorder
    {
        private const string Factory = "00000000";

        private TcpListener mListener;
        private int mBattery;
        private bool mLoggedIn;
        private bool mUDisk;
        private string mPassword;
        private string mDeviceID;
        private string mPoliceID;
        private string mSystem;
        private string mSystemZ11;

        public string Date { get; private set; }
        public string Time { get; private set; }

        public Recorder(TcpListener listener, int battery)
        {
            mListener = listener;
            mBattery = battery;
            Reset();
        }

        public static void Main(string[] args)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("recorder on 127.0.0.1:" + args[0] + ", battery " + args[1]);
            new Recorder(listener, int.Parse(args[1])).Run();
        }

        public void Run()
        {
            try
            {
                while (true)
                {
                    using (Socket host = mListener.AcceptSocket())
                    {
                        Serve(host);
                    }
                }
            }
            catch (SocketException)
            {
            }
            catch (InvalidOperationException)
            {
            }
        }

        private void Serve(Socket host)
        {
            mLoggedIn = false;
            mUDisk = false;
            byte[] buffer = new byte[64];
            int count;
            try
            {
                while ((count = host.Receive(buffer)) > 0)
                {
                    string command = Encoding.UTF8.GetString(buffer, 0, count);
                    string reply = Answer(command);
                    Console.WriteLine(command + " -> " + reply);
                    host.Send(Encoding.UTF8.GetBytes("\n" + reply));
                }
            }
            catch (SocketException)
            {
            }
        }

        private void Reset()
        {
            mPassword = Factory;
            mDeviceID = Factory;
            mPoliceID = Factory;
            mSystem = Factory;
            mSystemZ11 = Factory;
            Date = "";
            Time = "";
        }

        private string Answer(string command)
        {
            string[] parts = command.Split(';');
            if (mUDisk || parts.Length != 4 || !parts[0].StartsWith("@") || parts[3] != "#")
            {
                return "ERROR#";
            }
            string code = parts[0].Substring(1);
            string value = parts[2];
            if (code == "Adm" || code == "Ver")
            {
                if (value != (code == "Adm" ? Factory : mPassword))
                {
                    return "ERROR#";
                }
                mLoggedIn = true;
                return "@" + code + ";OK#";
            }
            if (!mLoggedIn)
            {
                return "ERROR#";
            }
            bool framed = value.Length == 14 && value.StartsWith("0000") && value.EndsWith("00");
            string got = null;
            switch (code)
            {
                case "Mod":
                    mPassword = value;
                    break;
                case "Sdv":
                    mDeviceID = value;
                    break;
                case "Gdv":
                    got = mDeviceID;
                    break;
                case "Spl":
                    mPoliceID = value;
                    break;
                case "Gpl":
                    got = mPoliceID.PadRight(6, '0').Substring(0, 6);
                    break;
                case "Srt" when framed:
                    mSystem = value.Substring(4, 8);
                    break;
                case "Grt":
                    got = mSystem;
                    break;
                case "Art" when framed:
                    mSystemZ11 = value.Substring(4, 8);
                    break;
                case "Atr":
                    got = mSystemZ11;
                    break;
                case "Rpl":
                    got = mBattery.ToString("D6") + "00";
                    break;
                case "Sdt":
                    Date = value;
                    break;
                case "Stm":
                    Time = value;
                    break;
                case "Rst":
                    Reset();
                    break;
                case "ATH":
                    mUDisk = true;
                    break;
                default:
                    return "ERROR#";
            }
            return "@" + code + ";OK" + (got == null ? "" : ";" + got) + "#";
        }
    }
}
