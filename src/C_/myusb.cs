/*
 * Drives one USB device through a text command protocol over LibUsbDotNet bulk endpoints.
 * ConnectDevice opens the first registered device that will open and claims interface 0. It also
 * stores a reader and a writer endpoint, which every command method then shares. Each command
 * sends a frame like "@Tag;n;payload;#" through cmdWrite and reads one reply with cmdRead. It then
 * reports 1 or 0 depending on whether the reply holds the tag followed by OK. ConnectDevice must
 * succeed before any command is called, and DisconnectDevice or closeDevice tears the endpoints
 * down in reverse order.
 */
using System;
using System.Collections;
using System.Linq;
using System.Text;

using LibUsbDotNet;
using LibUsbDotNet.Main;


namespace usblibrary
{
    public class myusb
    {

        private int data_upload_flag = 0;
        /// <summary>
        /// Opened on endpoint 0x81; cmdRead reads from it directly, so it is null until
        /// ConnectDevice succeeds.
        /// </summary>
        private UsbEndpointReader mEpReader;                            //read 读取数据端口
        private UsbEndpointWriter mEpWriter;                            //write 写入数据端口
        /// <summary>
        /// Set to 1 by AutoLoginDevice or LoginDevice after an accepted login.
        /// </summary>
        private int mPsdVerify = 0;                                    //密码验证结果 0未通过 1已通过
        /// <summary>
        /// Last payload decoded by OnDataReceived; filled only while the reader's event delivery is
        /// enabled.
        /// </summary>
        private string mReceiveBuf;                                     //接收到的数据
        private UsbRegDeviceList mRegDevices;                           //已经注册的USB设备
        private UsbDevice mUsbDevice;                                   //已经打开的USB设备
        delegate void OnDataReceivedDelegate(object sender, EndpointDataEventArgs e);
        delegate void UsbErrorEventDelegate(object sender, UsbError e);

        public int AutoLoginDevice()
        {
            string tmpsend = "@Adm;8;00000000;#";
            if (cmdWrite(tmpsend))
            {
                if (cmdRead().Contains("@Adm;OK#"))
                {
                    mPsdVerify = 1;
                    return 1;
                }
            }
            return 0;
        }

        /// <summary>
        /// Releases resources in dependency order: it stops and unhooks the reader's event, then
        /// aborts the writer, releases interface 0 and finally closes the device. Nothing is done
        /// unless the device object exists and is open.
        /// </summary>
        private void closeDevice()
        {
            //	判断是否已经正确打开设备，如果打开则先完成对接口的释放和设备的关闭
            if (mUsbDevice != null)
            {
                if (mUsbDevice.IsOpen)
                {
                    //	释放设备各接口，将端口的接收事件设置为不可用
                    if (mEpReader != null)
                    {
                        mEpReader.DataReceivedEnabled = false;
                        // A new delegate built from the same method and instance compares equal to
                        // the one added in ConnectDevice, so this removes that handler.
                        mEpReader.DataReceived -= new EventHandler<EndpointDataEventArgs>(OnDataReceived);
                        mEpReader.Dispose();
                        mEpReader = null;
                    }

                    if (mEpWriter != null)
                    {
                        mEpWriter.Abort();
                        mEpWriter.Dispose();
                        mEpWriter = null;
                    }

                    IUsbDevice wholeUsbDevice = mUsbDevice as IUsbDevice;
                    if (wholeUsbDevice != null)
                    {
                        wholeUsbDevice.ReleaseInterface(0);
                    }
                    //	关闭设备
                    mUsbDevice.Close();
                    mUsbDevice = null;
                }
            }
        }
        //对端点进行读取，正常情况返回读取到的字符串，异常情况返回空字符串
        private string cmdRead()
        {
            int ReadByteCount;
            // One read returns at most 64 bytes; a longer reply would be cut at that size.
            byte[] ReadBytes = new byte[64];
            string strRecv = "";
            ErrorCode ec = ErrorCode.None;
            // Waits up to 1000 ms. A timeout or any other error code leaves strRecv empty, so
            // callers' Contains checks fail rather than throw.
            ec = mEpReader.Read(ReadBytes, 1000, out ReadByteCount);
            if (ec == ErrorCode.None)
            {
                strRecv = System.Text.Encoding.UTF8.GetString(ReadBytes, 0, ReadByteCount);
            }
            return strRecv;
        }

        //对端点进行写入，正常情况返回true，异常情况返回false
        private bool cmdWrite(string str)
        {
            int WriteByteCount;
            bool Result = false;
            byte[] cmd = System.Text.Encoding.UTF8.GetBytes(str);
            ErrorCode ec = ErrorCode.None;
            // With no writer open, the method returns false without touching the device, and the
            // && chains in the callers then skip cmdRead.
            if (mEpWriter != null)
            {
                ec = mEpWriter.Write(cmd, 1000, out WriteByteCount);
                if (ec == ErrorCode.None)
                {
                    Result = true;
                }
            }
            return Result;
        }

        /// <summary>
        /// Returns 1 when a device was opened and its endpoints set up, otherwise 0. Any device
        /// already open is closed first, so calling it twice does not leak the earlier handle.
        /// </summary>
        public int ConnectDevice()
        {
            bool isConnect = false;
            closeDevice();
            mRegDevices = LibUsbDotNet.UsbDevice.AllDevices;
            foreach (UsbRegistry mRegDevice in mRegDevices)
            {
                //	如果能够正常打开端口设备
                if (mRegDevice.Open(out mUsbDevice))
                {
                    //成功连接
                    isConnect = true;
                    //	判断当前设备是否正常
                    IUsbDevice wholeUsbDevice = mUsbDevice as IUsbDevice;
                    if (wholeUsbDevice != null)
                    {
                        // Configuration 1 and interface 0 must be claimed before endpoints are
                        // opened on a device that exposes IUsbDevice; otherwise this step is
                        // skipped.
                        wholeUsbDevice.SetConfiguration(1);
                        wholeUsbDevice.ClaimInterface(0);
                    }
                    if (isConnect)
                    {
                        //	打开端口的reader， 端口号 0X81
                        mEpReader = mUsbDevice.OpenEndpointReader((ReadEndpointID)0x81);
                        //	打开端口的writer， 端口号 0X01
                        mEpWriter = mUsbDevice.OpenEndpointWriter((WriteEndpointID)0x01);
                        //	设置接受事件为异步
                        mEpReader.DataReceived += new EventHandler<EndpointDataEventArgs>(OnDataReceived);
                        // Flush discards anything already queued on the IN endpoint, so the first
                        // cmdRead sees only the reply to its own command. Event delivery is then
                        // switched off, which leaves replies to be picked up by the synchronous
                        // Read in cmdRead.
                        mEpReader.Flush();
                        mEpReader.DataReceivedEnabled = false;
                    }
                }
                if (isConnect)
                {
                    break;
                }
                else
                {
                    // Reached only when Open failed for this registry entry; the handle is cleared
                    // so the next entry starts clean.
                    if (mUsbDevice != null)
                    {
                        if (mUsbDevice.IsOpen)
                        {
                            mUsbDevice.Close();
                        }
                        mUsbDevice = null;
                    }
                }
            }

            if (isConnect)
            {
                return 1;
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Public teardown following the same order as closeDevice. If the device object exists but
        /// is no longer open, nothing is released and the fields keep their values.
        /// </summary>
        public void DisconnectDevice()
        {
            if (mUsbDevice != null)
            {
                if (mUsbDevice.IsOpen == true)
                {
                    //	释放设备各接口，将端口的接收事件设置为不可用
                    if (mEpReader != null)
                    {
                        mEpReader.DataReceivedEnabled = false;
                        mEpReader.DataReceived -= new EventHandler<EndpointDataEventArgs>(OnDataReceived);
                        mEpReader.Dispose();
                        mEpReader = null;
                    }
                    if (mEpWriter != null)
                    {
                        mEpWriter.Abort();
                        mEpWriter.Dispose();
                        mEpWriter = null;
                    }

                    IUsbDevice wholeUsbDevice = mUsbDevice as IUsbDevice;
                    if (wholeUsbDevice != null)
                    {
                        wholeUsbDevice.ReleaseInterface(0);
                    }
                    //	关闭设备
                    mUsbDevice.Close();
                    mUsbDevice = null;
                }
            }
        }

        /// <summary>
        /// The reply counts as success if it contains "OK" anywhere, a looser test than the
        /// tag-specific checks elsewhere. test is only cleared.
        /// </summary>
        public int EnterUDiskMode(ref string test)
        {
            string cmdStr = "";
            cmdStr = "@ATH;8;12345678;#";
            test = "";
            if (cmdWrite(cmdStr) && cmdRead().Contains("OK"))
            {
                return 1;
            }
            return 0;
        }

        public int GetDeviceID(ref string device_id)
        {
            int num = 0;
            string cmdStr = "";
            string temp = "";
            cmdStr = "@Gdv;7;12345678;#";
            // A placeholder value that the caller keeps when the write fails or the reply is
            // rejected.
            device_id = "1234567";
            if (cmdWrite(cmdStr))
            {
                temp = cmdRead();
                num = temp.IndexOf("@Gdv;");
                // A tag found at index 0 is treated like a missing one (-1), so a reply must carry
                // at least one leading character before "@Gdv;".
                if (num <= 0) { return 0; }
                // "@Gdv;OK;" is 8 characters long, so the '#' must sit exactly 16 places after the
                // tag. For example, with the tag at index 1, temp[17] must be '#'. The ID is then
                // read as 7 characters starting at the fixed index 9.
                if (temp.Length > num + "@Gdv;OK;".Length + 8 && temp[num + "@Gdv;OK;".Length + 8] == '#')
                {
                    cmdStr = temp.Substring(9, 7);
                    device_id = cmdStr;
                    return 1;
                }
            }
            return 0;
        }

        public int GetDeviceBatter(ref string batter)
        {
            int num = 0;
            string cmdStr = "";
            string temp = "";
            cmdStr = "@Rpl;5;12345;#";
            batter = "11";
            if (cmdWrite(cmdStr))
            {
                temp = cmdRead();
                num = temp.IndexOf("@Rpl;");
                // The raw reply is exposed first and overwritten with "failure" on either
                // rejection path. If the write itself fails, the caller keeps the "11" set above.
                batter = temp;
                if (num <= 0)
                {
                    batter = "failure";
                    return 0;
                }
                // As in GetDeviceID, '#' must sit 16 places after the tag; on success 6 characters
                // from index 9 are returned.
                if (temp.Length > num + "@Rpl;OK;".Length + 8 && temp[num + "@Rpl;OK;".Length + 8] == '#')
                {
                    cmdStr = temp.Substring(9, 6);
                    batter = cmdStr;
                    return 1;
                }
                else
                {
                    batter = "failure";
                }
            }
            return 0;
        }

        public int GetPoliceID(ref string police_id)
        {
            int num = 0;
            string cmdStr = "";
            string temp = "";
            cmdStr = "@Gpl;6;12345678;#";
            if (cmdWrite(cmdStr))
            {
                temp = cmdRead();
                num = temp.IndexOf("@Gpl;");
                if (num <= 0) { return 0; }
                // Here '#' must sit 14 places after the tag (8 for "@Gpl;OK;" plus 6). police_id
                // is left untouched on every failure path.
                if (temp.Length > num + "@Gpl;OK;".Length + 6 && temp[num + "@Gpl;OK;".Length + 6] == '#')
                {
                    cmdStr = temp.Substring(9, 6);
                    police_id = cmdStr;
                    return 1;
                }
            }
            return 0;
        }



        public int GetSystem(ref string system)
        {
            int num = 0;
            string cmdStr = "";
            string temp = "";
            cmdStr = "@Grt;8;12345678;#";
            if (cmdWrite(cmdStr))
            {
                temp = cmdRead();
                num = temp.IndexOf("@Grt;");
                if (num <= 0) { return 0; }
                // Same 16-place check as GetDeviceID, but on success 6 characters from index 9 are
                // returned.
                if (temp.Length > num + "@Grt;OK;".Length + 8 && temp[num + "@Grt;OK;".Length + 8] == '#')
                {
                    cmdStr = temp.Substring(9, 6);
                    system = cmdStr;
                    return 1;
                }
            }
            return 0;
        }

        public int GetSystemZ11(ref string system)
        {
            int num = 0;
            string cmdStr = "";
            string temp = "";
            cmdStr = "@Atr;8;12345678;#";
            if (cmdWrite(cmdStr))
            {
                temp = cmdRead();
                num = temp.IndexOf("@Atr;");
                if (num <= 0) { return 0; }
                // The '#' is expected 16 characters after "@Atr;", and 8 characters from index 9
                // are returned.
                if (temp.Length > num + 16 && temp[num + 16] == '#')
                {
                    cmdStr = temp.Substring(9, 8);
                    system = cmdStr;
                    return 1;
                }
            }
            return 0;
        }

        public int LoginDevice(string psw)
        {
            // psw is inserted as given, with no padding or length check.
            string tmpsend = "@Ver;8;" + psw + ";#";
            if (cmdWrite(tmpsend))
            {
                if (cmdRead().Contains("@Ver;OK#"))
                {
                    mPsdVerify = 1;
                    return 1;
                }
            }
            return 0;
        }

        //	设置数据接收事件处理函数
        private void OnDataReceived(object sender, LibUsbDotNet.Main.EndpointDataEventArgs e)
        {
            // Each event replaces the buffer, so only the most recent packet is kept.
            mReceiveBuf = System.Text.Encoding.UTF8.GetString(e.Buffer, 0, e.Count);
        }

        public int ResetDevice()
        {
            string cmdStr = "@Rst;8;12345678;#";
            if (cmdWrite(cmdStr) && cmdRead().Contains("@Rst;OK#"))
            {
                return 1;
            }
            return 0;
        }


        public int SetDeviceID(string device_id)
        {
            string cmdStr = "";
            string temp = "";
            int i = 0;
            temp = device_id;
            // Right-pads with '0' up to 8 characters; longer input is sent unchanged. For example,
            // "123" becomes "12300000" and an empty string becomes "00000000". A null argument
            // throws on temp.Length.
            for (i = 1; i < 9; i++)
            {
                if (temp.Length < i)
                {
                    temp = temp + "0";
                }
            }
            cmdStr = "@Sdv;8;" + temp + ";#";
            if (cmdWrite(cmdStr) && cmdRead().Contains("@Sdv;OK#"))
            {
                return 1;
            }
            return 0;
        }


        public int SetPassword(string psw)
        {
            string cmdStr = "";
            cmdStr = "@Mod;8;" + psw + ";#";
            if (cmdWrite(cmdStr) && cmdRead().Contains("@Mod;OK#"))
            {
                return 1;
            }
            return 0;
        }

        public int SetNewPasswordZ11(string psw)
        {
            string cmdStr = "";
            cmdStr = "@Mod;8;" + psw + ";#";
            if (cmdWrite(cmdStr) && cmdRead().Contains("@Mod;OK#"))
            {
                return 1;
            }
            return 0;
        }

        public int SetOldPasswordZ11(string psw)
        {
            string cmdStr = "";
            cmdStr = "@Mod;8;" + psw + ";#";
            if (cmdWrite(cmdStr) && cmdRead().Contains("@Mod;OK#"))
            {
                return 1;
            }
            return 0;
        }


        public int SetPoliceID(string police_id)
        {
            string cmdStr = "";
            // Two '0' characters are appended to police_id with no padding to a fixed length.
            cmdStr = "@Spl;8;" + police_id + "00;#";
            if (cmdWrite(cmdStr) && cmdRead().Contains("@Spl;OK#"))
            {
                return 1;
            }
            return 0;
        }


        public int SetSystem(string cmd_id)
        {
            string cmdStr = "";
            string temp = "";
            int i = 0;
            temp = cmd_id;
            // Pads to 8 characters as in SetDeviceID, then wraps the value with "0000" and "00".
            // For example, "12" is sent as "@Srt;8;00001200000000;#".
            for (i = 1; i < 9; i++)
            {
                if (temp.Length < i)
                {
                    temp = temp + "0";
                }
            }
            cmdStr = "@Srt;8;0000" + temp + "00;#";
            if (cmdWrite(cmdStr) && cmdRead().Contains("@Srt;OK#"))
            {
                return 1;
            }
            return 0;
        }


        public int SetSystemZ11(string cmd_id)
        {
            string cmdStr = "";
            string temp = "";
            int i = 0;
            temp = cmd_id;
            for (i = 1; i < 9; i++)
            {
                if (temp.Length < i)
                {
                    temp = temp + "0";
                }
            }
            cmdStr = "@Art;8;0000" + temp + "00;#";
            if (cmdWrite(cmdStr) && cmdRead().Contains("@Art;OK#"))
            {
                return 1;
            }
            return 0;
        }

        public int SetTime()
        {
            string cmdStr = "";

            // Local time is taken once, so the date and time frames describe the same instant.
            DateTime dt = DateTime.Now;

            string temp = "";
            // This 14-character stamp holds the date in characters 0 to 7 (YYYYMMDD) and the time
            // in characters 8 to 13 (HHmmss).
            temp = dt.ToString("yyyyMMddHHmmss");
            cmdStr = "@Sdt;8;" + temp.Substring(0, 8) + ";#";
            if (cmdWrite(cmdStr))
            {
                if (cmdRead().Contains("@Sdt;OK#"))
                {
                    // The time frame goes out only after the date is acknowledged, with "00"
                    // appended to HHmmss. Both acknowledgements are needed for 1.
                    cmdStr = "@Stm;6;" + temp.Substring(8, 6) + "00;#";
                    cmdWrite(cmdStr);
                    if (cmdRead().Contains("@Stm;OK#"))
                    {
                        return 1;
                    }
                }
            }
            return 0;
        }

        ArrayList linshi = new ArrayList();

        private string mUsbReceived = string.Empty;

    }
}
