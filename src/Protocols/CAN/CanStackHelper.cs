/*
 * Fills CAN frame payloads and reads message settings from a string-keyed parameter dictionary,
 * turning hex text into bytes or integers. Every parameter reader goes through two extension
 * helpers. Each helper looks up a key and, depending on a flag, either throws when the key is
 * missing or returns null or default. The Check-prefixed readers pass false, so a missing key
 * gives null or zero. The Slot, Periodic and Period readers keep the default and throw instead.
 */
using System;
using System.Collections.Generic;

using GALMEZA.Extensions;
using GALMEZA.Utilities;

namespace GALMEZA.Hardware.Protocols.CAN;

/// <summary>
/// CAN stack frame helper class.
/// </summary>
public static class CanStackHelper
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
                if (offset + count > 8)
                {
                    throw new ArgumentException("Data length to copy to CanFrame is greater than 8 bytes.");
                }

                Array.ConstrainedCopy(data, 0, canFrame.Data, offset, count);
                break;
            case CanStackFrame stackFrame:
            {
                // A non-positive count and a negative offset both raise the same
                // ArgumentException, so the message does not say which one failed.
                if (count <= 0 || offset < 0)
                {
                    throw new ArgumentException("Byte position/Value empty.");
                }

                // Determine count per frame.
                var byteCount = offset + count > 8 ? 8 - offset : count;

                var i = 0;
                var j = 0;

                while (i < count)
                {
                    // With offset 6 and count 4, frame 0 takes 2 bytes and frame 1 takes the other
                    // 2 at index 1, so j ends at 2. Frames must hold one entry for the first share
                    // plus one for every further 7 bytes, rounded up.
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
            default:
                throw new InvalidCastException("Type of object is not CanStackFrame nor CanFrame.");
        }
    }

    /// <summary>
    /// Get CAN message ID parameters.
    /// </summary>
    /// <param name="idStr">String with message ID in hex format.</param>
    /// <returns>
    /// Message ID param.
    /// </returns>
    /// <exception cref="ArgumentException">
    /// 'idStr' cannot be null or whitespace.
    /// </exception>
    public static int GetIDParameter(string idStr)
    {
        if (string.IsNullOrWhiteSpace(idStr))
        {
            throw new ArgumentException($"'{nameof(idStr)}' cannot be null or whitespace.", nameof(idStr));
        }

        var msgIDByteArray = StringUtilities.HexStringToByteArray(idStr, false);
        var msgID = 0;
        // Bytes are combined big-endian, so the first byte ends up most significant. If the
        // conversion gives 0x1A and 0x2B, the first byte is shifted by 8 and the result is 0x1A2B.
        for (var i = 0; i < msgIDByteArray.Length; ++i)
        {
            msgID |= msgIDByteArray[i] << (((msgIDByteArray.Length - 1) - i) * 8);
        }

        return msgID;
    }

    private static byte[] GetMessagePattern(string data)
    {
        if (string.IsNullOrWhiteSpace(data))
        {
            throw new ArgumentException($"'{nameof(data)}' cannot be null or whitespace.", nameof(data));
        }

        var pattern = StringUtilities.HexStringToByteArray(data, false);

        // The pattern is checked after conversion and cannot be longer than one 8-byte CAN
        // payload.
        if (pattern.Length > 8)
        {
            throw new InvalidOperationException("Message pattern length is greater than 8 bytes.");
        }

        return pattern;
    }

    private static byte[] CheckValueParameter(IDictionary<string, string> keyValues)
    {
        // Passing false means a missing Value key returns null instead of throwing.
        return GetArrayParameterValue(keyValues, "Value", false);
    }

    private static byte[] CheckPIDParameter(IDictionary<string, string> keyValues)
    {
        // A missing PID key likewise returns null.
        return GetArrayParameterValue(keyValues, "PID", false);
    }

    private static byte GetMessageSlot(IDictionary<string, string> keyValues)
    {
        // Uses the default throwOnError, so a missing Slot key raises InvalidOperationException.
        return GetParameterValue<byte>(keyValues, "Slot");
    }

    private static bool IsMessagePeriodic(IDictionary<string, string> keyValues)
    {
        return GetParameterValue<bool>(keyValues, "Periodic");
    }

    /// <summary>
    /// Get message period in milliseconds.
    /// </summary>
    /// <param name="keyValues">Key-value pair dictionary.</param>
    public static int GetMessagePeriod(IDictionary<string, string> keyValues)
    {
        return GetParameterValue<int>(keyValues, "Period");
    }

    private static int CheckBytePositionParameter(IDictionary<string, string> keyValues)
    {
        // A missing BytePosition returns 0, which cannot be told apart from an explicit position
        // of zero.
        return GetParameterValue<int>(keyValues, "BytePosition", false);
    }

    private static byte[] GetArrayParameterValue(this IDictionary<string, string> keyValues, string key,
        bool throwOnError = true)
    {
        // TryGetValue avoids the KeyNotFoundException that the indexer would throw, so the flag
        // alone decides between an exception and null.
        if (!keyValues.TryGetValue(key, out var arrayParameterValue))
        {
            if (throwOnError)
                throw new InvalidOperationException($"'{key}' not found in parameter values.");
            return null;
        }

        return StringUtilities.HexStringToByteArray(arrayParameterValue, false);
    }

    private static T GetParameterValue<T>(this IDictionary<string, string> keyValues, string key,
        bool throwOnError = true)
    {
        if (!keyValues.TryGetValue(key, out var value))
        {
            if (throwOnError)
                throw new InvalidOperationException($"'{key}' not found in parameter values.");
            // Missing keys give default(T), which is 0 for numbers and false for bool.
            return default;
        }

        // Converting the found text to T is handed to the Parse extension from GALMEZA.Extensions.
        return value.Parse<T>();
    }
}
