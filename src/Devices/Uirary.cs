/*
 * Drives a HID-attached I/O module through one-shot command/response exchanges built on the
 * SendReceive and ValidateCommandResponse helpers from UsbDeviceBase. Devices are found with
 * Enumerate, which matches the fixed vendor id and product id 171. Each command fills a request
 * whose first byte is a UiraryCmd code and passes the used length to SendReceive. Most methods
 * throw when SendReceive returns 0 or the reply is too short, then check the reply's first byte
 * against the command sent. The pin-toggle command instead writes errors to the console and
 * returns. Shutdown sends port value 0 to OutputPortSet.
 */
using GALMEZA.CommonModels;
using GALMEZA.Comm.Usb.Hid;
using GALMEZA.Hardware.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.Versioning;
using GALMEZA.Hardware.Devices.Enums;

namespace GALMEZA.Hardware.Devices
{
    // ==========================================================
    [SupportedOSPlatform("windows")]
    public class Uirary:UsbDeviceBase
    {
        /// <summary>
        /// Wraps an already-found HID device and sets the same product id and board type as the
        /// public constructor, so both creation paths describe the same board.
        /// </summary>
        internal Uirary(HidDevice hidDevice) : base(hidDevice)
        {
            ProductId = 171;
            BoardType = UsbBoardType.Uirary;

        }

        public override HardwareDeviceType DeviceType => HardwareDeviceType.UsbModule;

        // ==========================================================
        public Uirary()
        {
            ProductId = 171;
            BoardType = UsbBoardType.Uirary;
        }
        // ==========================================================
        public string DevicePath
        {
            // Returns null when no HID device is attached, for example after the parameterless
            // constructor.
            get { return hidDev?.DevicePath; }
        }

        // ==========================================================
        public static IEnumerable<Uirary> Enumerate()
        {
            // The Select is deferred, so each enumeration of the result searches again and builds
            // new Uirary instances.
            var devs = HidDevices.Enumerate(VendorId, 171);
            return devs.Select(x => new Uirary(x));
        }
        // ==========================================================
        // MODULE COMMANDS
        // ==========================================================
        /// <summary>
        /// Reinicia el modulo
        /// </summary>
        public void ResetModule()
        {
            // Sends a single zero byte, which reaches the module as a command code of 0; the
            // return value and reply are discarded, so a failed reset goes unreported.
            byte[] intputBuffer = new byte[1];
            _= SendReceive(intputBuffer, 1, out byte[] _);
        }
        // ==========================================================
        // DEVICE COMMANDS
        // ==========================================================
        /// <summary>
        /// Activa el pin out del modulo
        /// </summary>
        public void OutputPinSet(int index, bool state)
        {
            byte[] intputBuffer = new byte[64];
            int ib = 0;
            // The request is command, pin index, state (1 or 0); ib ends at 3, which is the length
            // sent. The casts keep only the low 8 bits, so index 257 is sent as 1.
            intputBuffer[ib++] = (byte)(UiraryCmd.OutputPinSet);
            intputBuffer[ib++] = (byte)index;
            intputBuffer[ib++] = (byte)(state? 1:0);

            // A return of 0 from SendReceive is taken as a failed exchange. Only the reply's first
            // byte is checked after that.
            if (SendReceive(intputBuffer, ib, out byte[] outputBuffer) == 0)
            {
                throw new InvalidOperationException($"Error ocurred writing to the Uirary with address {Address:X4}");
            }
            ValidateCommandResponse(outputBuffer[0], UiraryCmd.OutputPinSet);
        }
        // ==========================================================
        /// <summary>
        /// Activa los pines out del modulo
        /// </summary>
        public void OutputPortSet(int port)
        {
            byte[] intputBuffer = new byte[64];
            int ib = 0;
            intputBuffer[ib++] = (byte)(UiraryCmd.OutputPortSet);
            // Only the low 8 bits of port are sent, for example 0x1FF becomes 0xFF; Shutdown
            // relies on sending 0 here.
            intputBuffer[ib++] = (byte)port;

            if (SendReceive(intputBuffer, ib, out byte[] outputBuffer) == 0)
            {
                throw new InvalidOperationException($"Error ocurred writing to the Uirary with address {Address:X4}");
            }
            ValidateCommandResponse(outputBuffer[0], UiraryCmd.OutputPortSet);
        }
        // ==========================================================
        /// <summary>
        /// Lee los pines out del modulo
        /// </summary>
        public int OutputPortGet()
        {
            byte[] intputBuffer = new byte[64];
            int ib = 0;
            intputBuffer[ib++] = (byte)(UiraryCmd.OutputPortGet);

            if (SendReceive(intputBuffer, ib, out byte[] outputBuffer) == 0)
            {
                throw new InvalidOperationException($"Error ocurred writing to the Uirary with address {Address:X4}");
            }
            // The reply needs the echoed command plus one data byte before index 1 is read.
            if (outputBuffer == null || outputBuffer.Length < 2)
            {
                throw new InvalidOperationException($"Response from Uirary @ address {Address:X4} is null or incomplete.");
            }
            ValidateCommandResponse(outputBuffer[0], UiraryCmd.OutputPortGet);
            // The port state comes back as one byte, so the result is always in 0 to 255.
            return outputBuffer[1];

        }
        // ==========================================================
        /// <summary>
        /// Lee la direccion del modulo
        /// </summary>
        public int ReadAddress()
        {
            byte[] intputBuffer = new byte[64];
            intputBuffer[0] = (byte)(UiraryCmd.GetAddress);
            
            if (SendReceive(intputBuffer, 1, out byte[] outputBuffer) == 0)
            {
                throw new InvalidOperationException($"Error ocurred writing to the Uirary with address {Address:X4}");
            }
            if (outputBuffer == null || outputBuffer.Length < 2)
            {
                throw new InvalidOperationException($"Response from Uirary @ address {Address:X4} is null or incomplete.");
            }
            ValidateCommandResponse(outputBuffer[0], UiraryCmd.GetAddress);
            return outputBuffer[1];
        }

        public string ReadInfo()
        {
            byte[] intputBuffer = new byte[64];
            intputBuffer[0] = (byte)(UiraryCmd.GetInfo);
            
            if (SendReceive(intputBuffer, 1, out byte[] outputBuffer) == 0)
            {
                throw new InvalidOperationException($"Error ocurred writing to the Uirary with address {Address:X4}");
            }
            // Nine bytes are needed: the echoed command followed by the eight info bytes formatted
            // below.
            if (outputBuffer == null || outputBuffer.Length < 9)
            {
                throw new InvalidOperationException($"Response from Uirary @ address {Address:X4} is null or incomplete.");
            }
            ValidateCommandResponse(outputBuffer[0], UiraryCmd.GetInfo);
            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"Address: {outputBuffer[1]:X2}");
            sb.AppendLine($"Board type: {outputBuffer[2]:X2}");
            sb.AppendLine($"Family type: {outputBuffer[3]:X2}");
            // The two capability bytes print high byte first as four hex digits, for example 0x01
            // and 0x2A give "012A".
            sb.AppendLine($"Capabilities: {outputBuffer[4]:X2}{outputBuffer[5]:X2}");
            sb.AppendLine($"CAN ver: {outputBuffer[6]:X2}");
            sb.AppendLine($"HW ver: {outputBuffer[7]:X2}");
            sb.AppendLine($"FW ver: {outputBuffer[8]:X2}");

            return sb.ToString();
        }

        public void OutputPinToggleOnce(int period, int pin, bool state)
        {
            // Invalid input is reported on the console and the method returns without sending
            // anything, instead of throwing like the other commands. Negative periods are not
            // rejected here.
            if(pin < 1 || pin> 8 || period>0xFFFF)
            {
                Console.WriteLine("Error. Entrada Incorrecta.");
                return;
            }
                
            // The period goes out big-endian in two bytes, e.g. 1000 = 0x03E8 gives 0x03 then
            // 0xE8. Pins are numbered from 1 on this side and sent 0-based, so pin 1 is sent as 0.
            byte[] buffer = new byte[] // intput
            {
                (byte)UiraryCmd.OutputPinToggleOnce, 
                Convert.ToByte((period & 0xFF00) >> 8),
                Convert.ToByte((period & 0x00FF)),
                Convert.ToByte(pin-1),
                (byte)(state?1:0)
            };

            // The return value is ignored here, and success is judged only from the reply's
            // length.
            SendReceive(buffer, 5, out byte[] outputBuffer);

            // Any reply bytes are reported as a communication error and the method returns. An
            // empty reply counts as success.
            if (outputBuffer.Length != 0 )
            {
                Console.WriteLine("Ha ocurrido un error de comunicación.");
                return;
            }
        }

        /// <summary>
        /// Close the device
        /// </summary>
        protected override void Shutdown()
        {
            // Sends port value 0 through OutputPortSet, so a failed write here throws from within
            // Shutdown.
            OutputPortSet(0);
        }
    }
}
