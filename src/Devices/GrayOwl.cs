using GALMEZA.Comm.IP5;
using GALMEZA.Comm.IP5.Models;
using System;
using System.IO.Ports;

namespace GALMEZA.Hardware.Devices;

/// <summary>
/// The GrayOwl type is a custom isolated Owl.
/// </summary>
public class GrayOwl : BaseOwl
{
    /// <summary>
    /// GrayOwl class constructor.
    /// </summary>
    internal GrayOwl() : base()
    {
        // Marks this instance as the GrayOwl variant for OwlType.
        OwlType = OwlType.GrayOwl;
    }

    /// <summary>
    /// Sets the state of an SSR relay, without latch.
    /// </summary>
    /// <param name="index">The relay index, can be [0,31].</param>
    /// <param name="state">The state to set, true is close relay.</param>
    /// <exception cref="ArgumentOutOfRangeException"></exception>
    public void SetRelay(int index, bool state)
    {
        SetRelay(index, state, Address);
    }

    /// <summary>
    /// Possess to quickly change the board address and set the state of an SSR relay.
    /// </summary>
    /// <param name="index">The relay index, can be [0,31].</param>
    /// <param name="state">The state to set, true is close relay.</param>
    /// <param name="address">The boad address to send the commmand.</param>
    /// <exception cref="ArgumentOutOfRangeException"></exception>
    public void SetRelay(int index, bool state, int address)
    {
        // Validation
        if ((index < 0) || (index > 31))
        {
            throw new ArgumentOutOfRangeException(nameof(index), index, "Index must be in the range of [0, 31].");
        }

        byte[] txMssg = new byte[16];
        int c = 0;

        txMssg[c++] = (byte)OWL_CMD.COMMAND_CLOSE_RLY;
        txMssg[c++] = (byte)index;

        // The state byte is 0x10 to close the relay and 0x00 to open it.
        txMssg[c++] = (byte)(state ? 0x10 : 0x00);

        // The address override lasts for this one send. The finally block restores the previous
        // address whether or not the send fails.
        Monitor.Enter(addressLock);
        var prevAdd = Address;
        try
        {
            Address = address;

            SendReceive(txMssg, c, out _, 300);
        }
        catch (Exception ex)
        {
            throw new Exception($"[SetRelay] Gray Owl ex: {ex.Message}", ex);
        }
        finally
        {
            Address = prevAdd;
            Monitor.Exit(addressLock);
        }
    }
}
