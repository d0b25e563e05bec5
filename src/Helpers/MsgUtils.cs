/*
 * Copies a byte range into a single CAN frame, a multi-frame CAN stack or a LIN PDU, and picks the
 * layout from the target's runtime type. Single CAN frames and LIN PDUs get one bounded copy that
 * always reads from index zero of data. Stack frames spread the bytes across consecutive frames.
 */
using System;
using GALMEZA.Hardware.Protocols;

namespace GALMEZA.Hardware.Helpers;

/// <summary>
/// Message utilities.
/// </summary>
public static class MsgUtils
{
    /// <summary>
    /// Fill data payload of CanFrame(s).
    /// </summary>
    /// <param name="frame">Frame to be filled.</param>
    /// <param name="data">Byte array to be appended.</param>
    /// <param name="offset">Byte index zero-based.</param>
    /// <param name="count">Byte count.</param>
    public static void FillData(object frame, byte[] data, int offset, int count)
    {
        switch (frame)
        {
            case CanFrame canFrame:
                // A CAN frame payload has 8 bytes, so offset plus count must fit inside them.
                if (offset + count > 8)
                {
                    throw new ArgumentException(
                        $"Data length (offset + count) to copy to CanFrame is greater than 8 bytes. Offset: {offset}, Count: {count}.");
                }

                Array.ConstrainedCopy(data, 0, canFrame.Data, offset, count);
                break;
            case CanStackFrame stackFrame:
            {
                // Check input arguments.
                if (count <= 0)
                {
                    throw new ArgumentOutOfRangeException(nameof(count), count,
                        "Byte count must be greater than zero.");
                }

                if (offset < 0)
                {
                    throw new ArgumentOutOfRangeException(nameof(offset), offset,
                        "Byte offset must be greater/equal than zero.");
                }

                // Determine count per frame.
                var byteCount = offset + count > 8 ? 8 - offset : count;

                var i = 0;
                var j = 0;

                while (i < count)
                {
                    // Frame 0 uses the caller's offset, while each later frame takes at most 7
                    // bytes starting at index 1 and leaves byte 0 alone. Continuing the example,
                    // frame 1 gets data bytes 3 to 9, i reaches 10 and the loop ends.
                    if (j == 0)
                    {
                        // Copy first portion of data.
                        Array.ConstrainedCopy(data, i, stackFrame.Frames[j].Data, offset, byteCount);
                        i += byteCount;
                    }
                    else
                    {
                        var k = count - i > 7 ? 7 : count - i;
                        Array.ConstrainedCopy(data, i, stackFrame.Frames[j].Data, 1, k);
                        i += k;
                    }

                    j++;
                }

                break;
            }
            case LIN_PDU linFrame:
            {
                // Unlike CAN, the limit is the PDU's own Data length rather than a fixed 8.
                if (offset + count > linFrame.Data.Length)
                {
                    throw new ArgumentException(
                        $"Data length to copy to LinFrame is greater than defined bytes. Defined: {linFrame.Data.Length}. Data length: {offset + count}.");
                }

                Array.ConstrainedCopy(data, 0, linFrame.Data, offset, count);
                break;
            }
            default:
                // A null frame also ends up here, because no type pattern matches null.
                throw new InvalidCastException("Type of object is not CanStackFrame nor CanFrame nor LinFrame.");
        }
    }
}
