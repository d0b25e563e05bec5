using System;
using System.Collections.Generic;
using System.Threading;
using GALMEZA.Comm.IP5;
using GALMEZA.Comm.IP5.Models;
using static GALMEZA.Utilities.Utilities.Byte.ByteUtilities;

namespace GALMEZA.Hardware.Devices
{
    /// <summary>
    ///     Gavilan class for accessing a Gavilan board through an galmeZa port object.
    /// </summary>
    public class Gavilan : AquariusBoard
    {
        /// <summary>
        /// The first byte of every Gavilan frame. These frames have no length header.
        /// </summary>
        public enum GavilanCommands : byte
        {
            ChangeRelay = 0x11,
            AllRelaysOff = 0x12,
            ShutDown = 0x15,
            ProgramRamData = 0x16,
            RunRamProgram = 0x17,
            ClearRamProgram = 0x18,
            SetBaudrate = 0x1C,
            ReadVersion = 0x8F
        }

        /// <summary>
        ///     Prevents reusing resource.
        /// </summary>
        private volatile int _usingResource;

        /// <summary>
        /// Inclusive bounds, 4096 addresses in all.
        /// </summary>
        public const int MinRamAddress = 0xF000;
        public const int MaxRamAddress = 0xFFFF;

        /// <summary>
        ///     Creates a Gavilan board with its default settings.
        /// </summary>
        internal Gavilan()
        {
            // Kept as the default target. The overloads without an address send to address 0.
            BaseAddress = AquariusAddresses.GavilanAddress; // 7 bit with 8th bit always on (1)
            _address = BaseAddress;
            ACKTimeout = 1000;
            MaxRetries = 4;
            RetransmitBoardMssg = true;
        }

        /// <summary>
        ///     SendReceive dedicated for Gavilan communications.
        /// </summary>
        /// <param name="txMssg">Data to be transmitted.</param>
        /// <param name="txCount">Number of bytes to send.</param>
        /// <param name="rxMssg">Received data.</param>
        /// <param name="timeout">Timeout to wait for RX message in ms.</param>
        /// <returns></returns>
        protected override int SendReceive(byte[] txMssg, int txCount, out byte[]? rxMssg, int timeout = 300)
        {
            // Gavilans are addressed - default address 32 (0x20) or BaseAddress.
            var options = new GALMEZAPortOptions
            {
                ACKTimeout = ACKTimeout,
                MaxRetries = MaxRetries,
                WaitAnswer = true,
                UseAddress = true,
                Address = Address,
                RetransmitBoardMssg = RetransmitBoardMssg,
                UseStatusByte = true,
                Timeout = timeout
            };

            return SendReceive(txMssg, txCount, out rxMssg, options);
        }

        /// <summary>
        ///     SendReceive dedicated for Gavilan communications.
        /// </summary>
        /// <param name="txMssg">Data to be transmitted.</param>
        /// <param name="txCount">Number of bytes to send.</param>
        /// <param name="rxMssg">Received data.</param>
        /// <param name="options">Port options for the transfer.</param>
        /// <returns></returns>
        protected override int SendReceive(byte[] txMssg, int txCount, out byte[]? rxMssg, GALMEZAPortOptions options)
        {
            // Check port object.
            if (galmeZaPort == null)
            {
                throw new InvalidOperationException("galmeZa port not initialized.");
            }

            // A busy spin guarded by an instance flag, as in Falcon.
            while (Interlocked.CompareExchange(ref _usingResource, 1, 0) == 1) { }

            try
            {
                var count = galmeZaPort.SendReceive(ref txMssg, txCount, out rxMssg, options: options);
                // Can change both the buffer and the count. The method returns the adjusted count.
                GALMEZA.Comm.IP5.MessageAssembler.FixGALMEZAFormatForRX(ref rxMssg, ref count);
                return count;
            }
            finally
            {
                Interlocked.Exchange(ref _usingResource, 0);
            }
        }

        /// <summary>
        ///     Reads the firmware version.
        /// </summary>
        /// <returns>Firmware version.</returns>
        public string FirmwareVersion()
        {
            // Command
            byte[] txData = { (byte)GavilanCommands.ReadVersion };
            try
            {
                // Send & receive
                var rxCount = SendReceive(txData, 1, out var rxData);

                // Check RX data
                if (rxData == null)
                {
                    throw new InvalidOperationException("Could not receive data.");
                }

                // Check rx count
                if (rxCount == 0)
                {
                    throw new InvalidOperationException("Data is empty.");
                }

                // Parse string to received version.
                var rxString = string.Empty;
                // Every received byte becomes two hex digits; for example, 0x01 0x2A gives "012A".
                for (int i = 0; i < rxCount; i++)
                {
                    rxString += rxData[i].ToString("X2");
                }
                if (string.IsNullOrEmpty(rxString))
                {
                    throw new InvalidOperationException("Could not parse received data to string.");
                }

                // Return received data.
                return rxString;
            }
            catch (Exception exc)
            {
                throw new InvalidOperationException("[ReadVersion] ex: " + exc.Message, exc);
            }
        }

        /// <summary>
        ///     Sets a single relay state to open or closed.
        /// </summary>
        /// <param name="index">Index of the relay to operate.</param>
        /// <param name="state">Relay state.</param>
        public void SetRelay(int index, bool state)
        {
            // Sends to address 0.
            SetRelay(index, state, 0);
        }

        /// <summary>
        ///     Sets a single relay state to open or closed.
        /// </summary>
        /// <param name="index">Index of the relay to operate.</param>
        /// <param name="state">Relay state.</param>
        public void SetRelay(int index, bool state, int address)
        {
            // Check index boudaries.
            if (index is < 0 or > 33)
            {
                throw new ArgumentOutOfRangeException(nameof(index), index, "Index must be between 0 and 33.");
            }

            // command
            var relayByte = (byte)(0x30 + index); // "0" ASCII character makes relay 0.
            // state 01 is ON, 00 is OFF.
            var state_byte = (byte)(state ? 0x01 : 0x00);

            // The relay byte starts at ASCII '0'; for example, 9 gives 0x39, 10 gives 0x3A and 33
            // gives 0x51.
            byte[] txData = { (byte)GavilanCommands.ChangeRelay, relayByte, state_byte };
            // Restored in finally even when the send throws.
            Monitor.Enter(addressLock);
            var origAddress = Address;
            try
            {
                // Set unique address.
                Address = address;
                // Send & receive
                SendReceive(txData, 3, out _);
            }
            catch (Exception exc)
            {
                throw new InvalidOperationException("[SetRelay] ex: " + exc.Message, exc);
            }
            finally
            {
                // Restore base address.
                Address = origAddress;
                Monitor.Exit(addressLock);
            }
        }

        /// <summary>
        ///     Opens all the relays.
        /// </summary>
        public void OpenAllRelays()
        {
            // Command
            byte[] txData = { (byte)GavilanCommands.AllRelaysOff };
            try
            {
                // Send & receive
                SendReceive(txData, 1, out _);
            }
            catch (Exception exc)
            {
                throw new InvalidOperationException("[OpenAllRelays] ex: " + exc.Message, exc);
            }
        }
        
        /// <summary>
        ///     Closes all switches and hangs.
        /// </summary>
        public void Shutdown()
        {
            byte[] txData = { (byte)GavilanCommands.ShutDown };
            try
            {
                // Send & receive
                SendReceive(txData, 1, out _);
            }
            catch (Exception exc)
            {
                throw new InvalidOperationException("[Shutdown] ex: " + exc.Message, exc);
            }
        }

        /// <summary>
        ///     Program data into RAM.
        /// </summary>
        /// <param name="address">Must be 0xF000 through 0xFFFF.</param>
        /// <param name="data">Data to be programmed.</param>
        public void ProgramRamData(int address, List<byte> data)
        {
            // Checked before the try block, so ArgumentOutOfRangeException reaches the caller
            // unwrapped.
            if (address < MinRamAddress || address > MaxRamAddress)
            {
                throw new ArgumentOutOfRangeException(nameof(address), $"Address is out of bounds. Min: {MinRamAddress}, Max: {MaxRamAddress}, Addr: {address}");
            }

            var txData = new List<byte>();
            // Command
            txData.Add((byte)GavilanCommands.ProgramRamData);
            try
            {
                // Address
                // 0 base.
                txData.Add((byte)(0x30 | ((address & 0xF000) >> 12)));
                // Each address nibble is ORed with 0x30; for example, 0xF01A gives 0x3F 0x30 0x31
                // 0x3A.
                txData.Add((byte)(0x30 | ((address & 0x0F00) >> 8)));
                // The shift binds tighter than the OR, so this matches its neighbors without extra
                // parentheses.
                txData.Add((byte)(0x30 | (address & 0x00F0) >> 4));
                txData.Add((byte)(0x30 | (address & 0x000F)));
                int i;
                byte nibble1 = 0, nibble2 = 0;
                // Each data byte adds two bytes, nibble1 first, so a frame is 5 + 2n bytes. An
                // empty list sends only the address.
                for (i = 0; i < data.Count; i++)
                {
                    SeparateByte(data[i], ref nibble2, ref nibble1);
                    txData.Add((byte)(0x30 | nibble1));
                    txData.Add((byte)(0x30 | nibble2));
                }
                // Send & receive
                SendReceive(txData.ToArray(), txData.Count, out _);
            }
            catch (Exception exc)
            {
                throw new InvalidOperationException("[ProgramRamData] ex: " + exc.Message, exc);
            }
        }

        /// <summary>
        /// Runs whatever ProgramRamData has stored. The frame is the single command byte.
        /// </summary>
        public void RunRamData()
        {
            byte[] txData = { (byte)GavilanCommands.RunRamProgram };
            try
            {
                // Send & receive
                SendReceive(txData, 1, out _);
            }
            catch (Exception exc)
            {
                throw new InvalidOperationException("[RunRamData] ex: " + exc.Message, exc);
            }
        }

        public void EraseRamData()
        {
            byte[] txData = { (byte)GavilanCommands.ClearRamProgram };
            try
            {
                // Send & receive
                SendReceive(txData, 1, out _);
            }
            catch (Exception exc)
            {
                throw new InvalidOperationException("[EraseRamData] ex: " + exc.Message, exc);
            }
        }
    }
}
