// Connects a Jupiter controller, sets and reads an output port, reads the inputs and disconnects.
// Usage: <jupiter IP> <jupiter port> <PC IP> <PC port> [--stand-in]
// --stand-in first starts the stand-in Jupiter of stubs/ on 127.0.0.1 at the Jupiter port.
using GALMEZA.CommonModels.Enums;
using GALMEZA.Hardware.Devices.Jupiter;
using GALMEZA.StandIns;

var ip = args[0];
var port = int.Parse(args[1]);
var pcIP = args[2];
var pcPort = int.Parse(args[3]);
using var standIn = args.Contains("--stand-in") ? new JupiterStandIn(port) : null;

var jupiter = new JupiterController(ip, pcIP, port, pcPort);
jupiter.Connect(blocking: true);
if (!jupiter.IsConnected)
{
    Console.WriteLine($"No Jupiter answers at {ip}:{port}.");
    jupiter.Disconnect();
    return 1;
}
Console.WriteLine($"Connected to Jupiter at {ip}:{port}.");

jupiter.SetOutputPort(0, IODeviceType.DigitalOutputDevice, 0x5A);
Console.WriteLine($"Output port 0 set to 0x5A, reads 0x{jupiter.GetOutputPort(IODeviceType.DigitalOutputDevice, 0):X2}.");
Console.WriteLine($"Input port 0 reads 0x{jupiter.GetInputPort(IODeviceType.DigitalInputDevice, 0):X4}.");

jupiter.Disconnect();
Console.WriteLine("Disconnected.");
return 0;
