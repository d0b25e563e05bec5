/*
 * Turns each incoming device message into an event and a four-byte reply. The overridden Process
 * reads the first byte as the message type, raises the matching event with the whole buffer and
 * fills the reply only for the types that get an acknowledgement. Start runs StartListening on a
 * separate thread, and Stop ends listening and then closes the node.
 */
using GALMEZA.Comm.Net.Sockets;
using GALMEZA.Hardware.Models;
using System;
using GALMEZA.Hardware.Devices.XOC;

namespace GALMEZA.Hardware.Devices
{
    internal class XocServer : Server
    {
        /// <summary>
        /// Values match the first byte of an incoming message. Alarm is recognised but raises no
        /// event and leaves the reply blank.
        /// </summary>
        private enum XocMssgType
        {
            SmSignal = 0,
            Notification = 1,
            Alarm = 2,
            Error = 3,
            ICN = 4,
        }

        public event OnXocEvent OnXocSmSignal;
        public event OnXocEvent OnXocNotification;
        public event OnXocEvent OnXocError;
        public event OnXocEvent OnXocInputChange;

        public XocServer(int port, bool enableRAW):base(port, enableRAW, false)
        {
        }

        /// <summary>
        /// Pairs with SetServerProperties, which supplies the port and raw mode after construction.
        /// </summary>
        public XocServer() { }

        public void SetServerProperties(int port, bool enableRAW) { base.SetServerProperties(port, enableRAW, false); }

      private System.Threading.Thread _serverTasksThread;
        public override byte[] Process(byte[] data)
        {
            // The reply starts as four zero bytes. Notification, Error, Alarm and unknown types
            // return it unchanged.
            byte[] reply = new byte[4];
            // Data must hold at least one byte. Only the first byte selects the case, and handlers
            // receive the full buffer, including that byte.
            switch (data[0])
            {
                case (byte)XocMssgType.SmSignal:
                    OnXocSmSignal?.Invoke(data);
                    reply[0] = (byte)'P';
                    reply[1] = (byte)'C';
                    reply[2] = (byte)'O';
                    reply[3] = (byte)'K';
                    break;
                case (byte)XocMssgType.Notification:
                    OnXocNotification?.Invoke(data);
                    break;
                case (byte)XocMssgType.Error:
                    OnXocError?.Invoke(data);
                    break;
                case (byte)XocMssgType.ICN:
                     OnXocInputChange?.Invoke(data);
                    reply[0] = (byte)'A';
                    reply[1] = (byte)'B';
                    reply[2] = (byte)'C';
                    reply[3] = (byte)'D';
                    break;
                case (byte)XocMssgType.Alarm:
                    break;
                default:
                    System.Console.WriteLine("Unknown xoc mssg type");
                    break;
            }
            return reply;
        }

        public void Start()
        {
            // Because listening runs on its own thread, Start returns without waiting for
            // StartListening.
            _serverTasksThread = new System.Threading.Thread(ServerTasks);
            _serverTasksThread.Start();
        }

        public void Stop()
        {
            StopListening();
            CloseNode(false);
        }

        private void ServerTasks()
        {
            StartListening();
        }
    }
}
