namespace GALMEZA.Hardware.Devices;

/// <summary>
/// The UDS reader options. Defines how the Uds messages will be interpreted.
/// </summary>
/// <param name="Offset">The offset from the start of the received message. Default: 8.</param>
/// <param name="Timeout">The timeout in ms , if <see cref="AquariusBoard.galmeZaPort"/> is null, or the message timeout. Default: 500.</param>
/// <param name="CheckSid">Shall check the received message SID if positive response. Default: false.</param>
/// <param name="Sid">The SID to check, if any. Might be the service a 0x11 or 0x22. Only used if <see cref="CheckSid"/> is true.</param>
/// <param name="CheckTesterId">Shall check the received message TesterId. Default: false.</param>
/// <param name="TesterId">The TesterId to check. Only used if <see cref="CheckTesterId"/> is true.</param>
public record UdsSendReceiveOptions(int Offset = 8, int Timeout = 500, bool CheckSid = false, byte Sid = 0, bool CheckTesterId = false, int TesterId = 0);
