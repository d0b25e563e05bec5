using GALMEZA.Comm.IP5;
using GALMEZA.Comm.IP5.Models;
using System;
using System.IO.Ports;

namespace GALMEZA.Hardware.Devices;

/// <summary>
/// The Owl type is a custom isolated board.
/// </summary>
public class Owl : BaseOwl
{
    /// <summary>
    /// Sets the same address values as BaseOwl and adds the type tag.
    /// </summary>
    internal Owl() : base()
    {
        // Set object properties
        BaseAddress = AquariusAddresses.OwlAddress;

        // Config
        _address = AquariusAddresses.OwlAddress;

        OwlType = OwlType.Owl;
    }

    /// <summary>
    /// Close a relay by the given index.
    /// </summary>
    /// <param name="index">The relay index, can be [0,31].</param>
    /// <exception cref="ArgumentOutOfRangeException"></exception>
    /// <exception cref="Exception"></exception>
    public void CloseRelay(int index)
    {
        // Validation
        if ((index < 0) || (index > 31))
        {
            throw new ArgumentOutOfRangeException(nameof(index), index, "Index must be in the range of [0, 31].");
        }

        byte[] txMssg = new byte[16];
        int c = 0;

        // The message carries only the command and index. This method has no state byte.
        txMssg[c++] = (byte)OWL_CMD.COMMAND_CLOSE_RLY;
        txMssg[c++] = (byte)index;

        try
        {
            SendReceive(txMssg, c, out _, 300);
        }
        catch (Exception ex)
        {
            throw new Exception($"[CloseRelay] ex: {ex.Message}", ex);
        }
    }
}
