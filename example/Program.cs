/*
 * Command-line driver that connects to the device through myusb, logs in with the given password
 * or by auto-login, runs one named job and prints the return value of each step. The arguments are
 * the password or "auto", the job name and, for setter jobs, the value to set; getter jobs also
 * print the string they fill in. ConnectDevice and the login are printed but not checked, so the
 * job still runs after either fails and its own result shows the outcome. The process exits 0 only
 * when the job returned 1, 1 for any other result, and 2 on too few arguments or an unknown job.
 */
using System;

using usblibrary;

namespace example
{
    public class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("usage: example PASSWORD|auto JOB [VALUE]");
                return 2;
            }
            myusb usb = new myusb();
            Console.WriteLine("ConnectDevice " + usb.ConnectDevice());
            if (args[0] == "auto")
            {
                Console.WriteLine("AutoLoginDevice " + usb.AutoLoginDevice());
            }
            else
            {
                Console.WriteLine("LoginDevice " + usb.LoginDevice(args[0]));
            }
            // A missing third argument becomes an empty string, so setter jobs never receive null.
            string value = args.Length > 2 ? args[2] : "";
            // Stays null for jobs that fill in no string, so the output line ends after the
            // result; getter cases set it to "" first because the string is passed by ref.
            string got = null;
            string test = "";
            int result;
            switch (args[1])
            {
                case "SetDeviceID":
                    result = usb.SetDeviceID(value);
                    break;
                case "GetDeviceID":
                    got = "";
                    result = usb.GetDeviceID(ref got);
                    break;
                case "SetPoliceID":
                    result = usb.SetPoliceID(value);
                    break;
                case "GetPoliceID":
                    got = "";
                    result = usb.GetPoliceID(ref got);
                    break;
                case "SetSystem":
                    result = usb.SetSystem(value);
                    break;
                case "GetSystem":
                    got = "";
                    result = usb.GetSystem(ref got);
                    break;
                case "SetSystemZ11":
                    result = usb.SetSystemZ11(value);
                    break;
                case "GetSystemZ11":
                    got = "";
                    result = usb.GetSystemZ11(ref got);
                    break;
                case "SetPassword":
                    result = usb.SetPassword(value);
                    break;
                case "SetOldPasswordZ11":
                    result = usb.SetOldPasswordZ11(value);
                    break;
                case "SetNewPasswordZ11":
                    result = usb.SetNewPasswordZ11(value);
                    break;
                case "GetDeviceBatter":
                    got = "";
                    result = usb.GetDeviceBatter(ref got);
                    break;
                case "SetTime":
                    result = usb.SetTime();
                    break;
                case "ResetDevice":
                    result = usb.ResetDevice();
                    break;
                case "EnterUDiskMode":
                    // The string filled in here is not printed, because got stays null for this
                    // job.
                    result = usb.EnterUDiskMode(ref test);
                    break;
                default:
                    Console.WriteLine("unknown job " + args[1]);
                    // The connection is still closed before exiting on an unknown job name.
                    usb.DisconnectDevice();
                    return 2;
            }
            Console.WriteLine(args[1] + " " + result + (got == null ? "" : " " + got));
            usb.DisconnectDevice();
            // Only a job result of 1 counts as success; for example, 0 gives exit code 1.
            return result == 1 ? 0 : 1;
        }
    }
}
