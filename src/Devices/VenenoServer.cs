/*
 * Listens for messages pushed by the Veneno 32 controller and turns them into events. Process, an
 * override of the base Server, picks an event from the message's first byte and returns a 4-byte
 * reply. The owning device subscribes to these events and re-raises them. Start runs
 * StartListening on a new thread, and Stop ends listening and closes the node.
 */
using GALMEZA.Comm.Net.Sockets;
using System;
using System.Threading;

namespace GALMEZA.Hardware.Devices
{
    public class VenenoServer : Server
    {

        private Thread ServerTasksThread;

        #region SMevents

        public delegate void _smSignalEvent(byte[] data);

        public event _smSignalEvent EventV32StateMachine; // Command from the sate machine to the computer server.

        public delegate void _v32NotificationEvent(byte[] data);

        public event _v32NotificationEvent EventV32Notification; // Some Notification from the system.

        public delegate void _v32ErrEvent(byte[] data);

        public event _v32ErrEvent EventV32Error; // Packet that describe different errors.

        public delegate void _v32ICNEvent(byte[] data);

        public event _v32ICNEvent EventV32ICN; // Packet that describe input change
        #endregion

        public VenenoServer(int port, bool enableRAW) : base(port, enableRAW, false)
        {

        }

        public VenenoServer() : base()
        {

        }

        public void SetServerProperties(int port, bool enableRAW)
        {
            base.SetServerProperties(port, enableRAW, false);
        }


        /// <summary>
        /// Declared in order, these take the values 0 through 4. Those values are the codes matched
        /// against a message's first byte.
        /// </summary>
        private enum MsgType
        {
            v32smSignal,
            v32notification,
            v32alarm,
            v32error,
            v32ICN,
        }

        /// <summary>
        /// Every event receives the whole message, including the type byte. State-machine messages
        /// get the reply PCOK and input changes get ABCD; every other type, unknown ones included,
        /// gets four zero bytes. Alarm messages raise no event.
        /// </summary>
        public override byte[] Process(byte[] data)
        {
            byte[] msg = new byte[4];
            switch (data[0])
            {
                case (byte)MsgType.v32smSignal:
                    EventV32StateMachine?.Invoke(data);
                    msg[0] = (byte)'P';
                    msg[1] = (byte)'C';
                    msg[2] = (byte)'O';
                    msg[3] = (byte)'K';
                    break;

                case (byte)MsgType.v32notification:
                    EventV32Notification?.Invoke(data);
                    break;

                case (byte)MsgType.v32alarm:
                    break;

                case (byte)MsgType.v32error:
                    EventV32Error?.Invoke(data);
                    break;

                case (byte)MsgType.v32ICN:
                    EventV32ICN?.Invoke(data);
                    msg[0] = (byte)'A';
                    msg[1] = (byte)'B';
                    msg[2] = (byte)'C';
                    msg[3] = (byte)'D';
                    break;

                default:
                    Console.WriteLine("unknown v32 msg type");
                    break;
            }
            return msg;
        }

        /// <summary>
        /// Each call creates a new thread that is not marked as background.
        /// </summary>
        public void Start()
        {
            ServerTasksThread = new Thread(ServerTasks);
            ServerTasksThread.Start();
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
