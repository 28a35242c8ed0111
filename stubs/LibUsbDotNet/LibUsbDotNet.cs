// Stand-in for LibUsbDotNet, which no registry here serves: the devices in the setting USB_DEVICES
// (host:port, comma separated) are reached over TCP, and that connection carries their bulk endpoints.
using System;
using System.Collections.Generic;
using System.Net.Sockets;

using LibUsbDotNet.Main;

namespace LibUsbDotNet
{
    public interface IUsbDevice
    {
        void SetConfiguration(byte config);
        void ClaimInterface(int interfaceID);
        void ReleaseInterface(int interfaceID);
    }

    public class UsbDevice : IUsbDevice
    {
        private Socket mSocket;

        internal UsbDevice(Socket socket)
        {
            mSocket = socket;
        }

        public static UsbRegDeviceList AllDevices
        {
            get
            {
                UsbRegDeviceList devices = new UsbRegDeviceList();
                string setting = Environment.GetEnvironmentVariable("USB_DEVICES") ?? "";
                foreach (string address in setting.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                    devices.Add(new UsbRegistry(address));
                }
                return devices;
            }
        }

        public bool IsOpen
        {
            get { return mSocket != null; }
        }

        public void Close()
        {
            mSocket.Close();
            mSocket = null;
        }

        /// <summary>
        /// The endpoint ID is ignored here, and the reader and writer share the one TCP socket,
        /// whereas LibUsbDotNet opens the endpoint that is named.
        /// </summary>
        public UsbEndpointReader OpenEndpointReader(ReadEndpointID readEndpointID)
        {
            return new UsbEndpointReader(mSocket);
        }

        public UsbEndpointWriter OpenEndpointWriter(WriteEndpointID writeEndpointID)
        {
            return new UsbEndpointWriter(mSocket);
        }

        /// <summary>
        /// This does nothing in the stub, whereas LibUsbDotNet selects the configuration on the
        /// device; ClaimInterface and ReleaseInterface below are likewise empty.
        /// </summary>
        public void SetConfiguration(byte config)
        {
        }

        public void ClaimInterface(int interfaceID)
        {
        }

        public void ReleaseInterface(int interfaceID)
        {
        }
    }

    public class UsbEndpointReader
    {
        private Socket mSocket;

        internal UsbEndpointReader(Socket socket)
        {
            mSocket = socket;
        }

        /// <summary>
        /// Never raised in this stub, even with DataReceivedEnabled set, unlike LibUsbDotNet, which
        /// raises it as data arrives.
        /// </summary>
        public event EventHandler<EndpointDataEventArgs> DataReceived;

        public bool DataReceivedEnabled { get; set; }

        public ErrorCode Read(byte[] buffer, int timeout, out int count)
        {
            count = 0;
            try
            {
                mSocket.ReceiveTimeout = timeout;
                count = mSocket.Receive(buffer);
            }
            catch (SocketException e)
            {
                return e.SocketErrorCode == SocketError.TimedOut ? ErrorCode.TimedOut : ErrorCode.Disconnected;
            }
            return count > 0 ? ErrorCode.None : ErrorCode.Disconnected;
        }

        public void Flush()
        {
            while (mSocket.Available > 0)
            {
                mSocket.Receive(new byte[mSocket.Available]);
            }
        }

        public void Dispose()
        {
            mSocket = null;
        }
    }

    public class UsbEndpointWriter
    {
        private Socket mSocket;

        internal UsbEndpointWriter(Socket socket)
        {
            mSocket = socket;
        }

        public ErrorCode Write(byte[] buffer, int timeout, out int count)
        {
            count = 0;
            try
            {
                mSocket.SendTimeout = timeout;
                count = mSocket.Send(buffer);
            }
            catch (SocketException e)
            {
                return e.SocketErrorCode == SocketError.TimedOut ? ErrorCode.TimedOut : ErrorCode.Disconnected;
            }
            return ErrorCode.None;
        }

        /// <summary>
        /// Does nothing here, while LibUsbDotNet cancels the writer's pending transfers.
        /// </summary>
        public void Abort()
        {
        }

        public void Dispose()
        {
            mSocket = null;
        }
    }

    public class UsbError : EventArgs
    {
    }
}

namespace LibUsbDotNet.Main
{
    public enum ErrorCode
    {
        None,
        TimedOut,
        Disconnected
    }

    public enum ReadEndpointID : byte
    {
    }

    public enum WriteEndpointID : byte
    {
    }

    public class EndpointDataEventArgs : EventArgs
    {
        public byte[] Buffer { get; }
        public int Count { get; }
    }

    public class UsbRegistry
    {
        private string mAddress;

        internal UsbRegistry(string address)
        {
            mAddress = address;
        }

        public bool Open(out UsbDevice usbDevice)
        {
            usbDevice = null;
            int colon = mAddress.LastIndexOf(':');
            Socket socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
            try
            {
                socket.Connect(mAddress.Substring(0, colon), int.Parse(mAddress.Substring(colon + 1)));
            }
            catch (SocketException)
            {
                socket.Close();
                return false;
            }
            usbDevice = new UsbDevice(socket);
            return true;
        }
    }

    public class UsbRegDeviceList : List<UsbRegistry>
    {
    }
}
