/*
 * Drives an eight-channel lamp controller over a serial port using text commands. Each public
 * operation checks its arguments locally, maps a VisionLampCommand to its keyword through
 * _commandStringDic, and goes through RunCommandBase. That method appends space-separated
 * parameters and CRLF, sends the line and checks the trimmed reply: any reply starting with "ERR."
 * throws, set commands must get back exactly "OK", and get commands return the text, optionally
 * parsed to a value type. Connect must run before any command, because RunCommandBase refuses to
 * work until the port is open. ReconnectOnError chooses whether sends are tried once or retried
 * with the port closed and reopened between tries.
 */
using GALMEZA.Comm.Uart;
using GALMEZA.CommonModels;
using GALMEZA.CommonModels.Interfaces;
using GALMEZA.Extensions;
using GALMEZA.Utilities.Uart;
using Serilog;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO.Ports;
using System.Linq;
using System.Runtime.Versioning;
using System.Text;
using System.Threading.Tasks;

namespace GALMEZA.Hardware.Devices
{
    /// <summary>
    /// Represents the vision lamp controller
    /// </summary>
    [SupportedOSPlatform("Windows")]
    public class VisionLampController : LightingDeviceBase, IVisionLightingDevice
    {
        /// <summary>
        /// VendorID and AssignedPID are used only by GetLampComPorts, to pick out serial ports by
        /// USB vendor and product ID.
        /// </summary>
        public const uint VendorID = 0x4D8;
        public const uint AssignedPID = 0x0A;
        /// <summary>
        /// Also the exact element count every pattern must have, through VisionLampPatternBase, and
        /// the value reported by LightingChannelsCount.
        /// </summary>
        public const int NumberOfChannels = 8;

        // Command / Comm Constants
        public const int DefaultDelayInMillis = 5;
        /// <summary>
        /// Default for ReconnectOnError, applied by both constructors; Kill later switches it off.
        /// </summary>
        public const bool ReconnectOnRetriesDefaultValue = true;
        /// <summary>
        /// With 3 tries and a 200 ms delay, each failed try sleeps twice (before and after
        /// reopening), so a failing try adds about 400 ms beyond the time of the failed I/O.
        /// </summary>
        public const int ReconnectionMaxTries = 3;
        public const int ReconnectionDelay = 200;
        /// <summary>
        /// A set command passes only when the whole trimmed reply equals this text exactly.
        /// </summary>
        private const string _setCommandResponse = "OK";
        /// <summary>
        /// A reply with this prefix is a rejection from the device; the text after it becomes the
        /// exception message.
        /// </summary>
        private const string _invalidCommandResponsePrefix = "ERR.";
        /// <summary>
        /// Separates keyword and parameters in outgoing commands, splits discover replies, and
        /// joins pattern values in the pattern classes.
        /// </summary>
        public const char ParameterDelimiter = ' ';

        // Desired Component Constants
        public const int MinAddressValue = 0;
        /// <summary>
        /// Enforced by ValidateAddress before any addressed command is sent, and checked by
        /// IsAvailableAddress without a device query.
        /// </summary>
        public const int MaxAddressValue = 127;
        public const int MinGroupIndexValue = 0;
        /// <summary>
        /// Group indices 0 to 7 give one index per channel.
        /// </summary>
        public const int MaxGroupIndexValue = 7;
        public const int MinDutyCycleValue = 0;
        /// <summary>
        /// Duty 0 is the off state used by SetGlobalOffState.
        /// </summary>
        public const int MaxDutyCycleValue = 255;

        // Auxiliar
        public string ComPort { get; private set; }
        public int Baudrate { get; private set; }
        /// <summary>
        /// Pause used twice by SendReceiveString, after the wake-up CRLF and after the reply, so
        /// each command costs at least twice this value (10 ms with the default of 5).
        /// </summary>
        public int DelayInMillis { get; private set; }
        /// <summary>
        /// Read on every send to choose between the single-attempt path and the retry path.
        /// </summary>
        public bool ReconnectOnError { get; private set; }
        /// <summary>
        /// Every member has an entry in _commandStringDic; a member added here without an entry
        /// makes GetCommandString throw.
        /// </summary>
        public enum VisionLampCommand
        {
            ResetDrivers,
            GetSwVersion,
            GetLampAddress,
            IsDriverActive,
            DiscoverActiveDrivers,
            GetDriverGroupDutyCycle,
            GetDriverDutyPattern,
            GetDriverLedModes,
            SetDriverLedMode,
            SetGlobalLedMode,
            SetDriverLedModePattern,
            SetGlobalLedModePattern,
            SetGlobalDutyCycle,
            SetDriverDutyCycle,
            SetDriverDutyCyclePattern,
            SetGlobalDutyCyclePattern
        }

        // Command Strings
        private const string _resetCommandString = "reset";
        private const string _swVerCommandString = "getswver";
        private const string _getAddrCommandString = "getaddr";
        private const string _isActiveCommandString = "isactive";
        private const string _discoverCommandString = "discover";
        private const string _getDimGroupCommandString = "getdimgroup";
        private const string _getDimAddressCommandString = "getdimaddr";
        private const string _getLedModeAddressCommandString = "getledmodeaddr";
        private const string _ledModeCommandString = "ledmode";
        private const string _ledModeAddressCommandString = "ledmodeaddr";
        private const string _ledModeGroupCommandString = "ledmodegroup";
        private const string _ledModeGroupAllCommandString = "ledmodegroupall";
        private const string _dimAllCommandString = "dimall";
        private const string _dimGroupAllCommandString = "dimgroupall";
        private const string _dimAddressCommandString = "dimaddr";
        private const string _dimGroupCommandString = "dimgroup";

        // Internal device access
        private Uart _uart = null;

        // Queryable Props
        public override HardwareDeviceType DeviceType => HardwareDeviceType.VISION_LAMP_CONTROLLER;
        /// <summary>
        /// True only while a Uart exists and reports its port open, which is the guard checked by
        /// RunCommandBase.
        /// </summary>
        public override bool IsConnected => _uart != null && _uart.IsOpen;
        public override string Conn => ComPort;
        public override int LightingChannelsCount { get; } = NumberOfChannels;

        /// <summary>
        /// No port is set here, so ComPort is null and Connect throws until SetPortProperties
        /// supplies a name.
        /// </summary>
        public VisionLampController()
        {
            // Default values at power on conditions of main board
            Address = -1;
            Name = "VisionLamp?";
            IsConnected = false;
            DelayInMillis = DefaultDelayInMillis;
            ReconnectOnError = ReconnectOnRetriesDefaultValue;
        }
        /// <summary>
        /// Only stores settings; no port is opened until Connect.
        /// </summary>
        public VisionLampController(
            string commPort,
            int baudrate = 921600,
            int delay = DefaultDelayInMillis)
        {
            // commPort must not be null, because SetPortProperties calls Trim on it.
            SetPortProperties(commPort, baudrate);
            DelayInMillis = delay;
            ReconnectOnError = ReconnectOnRetriesDefaultValue;
        }

        /// <summary>
        /// Pre-set COM port name and baudrate before calling connect
        /// </summary>
        public void SetPortProperties(string commPort, int baudrate)
        {
            // The settings are read only when Connect builds the Uart, so changing them while a
            // port is open would leave the stored values out of step with the open port.
            if (IsConnected)
            {
                throw new InvalidOperationException("Cannot alter port properties. Connection is active.");
            }

            ComPort = commPort.Trim().ToUpper();
            Baudrate = baudrate;
        }

        /// <summary>
        /// Sets property for re-connection on send-receive errors
        /// </summary>
        public void SetReconnectionOnErrorState(bool state)
        {
            // Takes effect on the next send, because both send paths read the flag each time.
            ReconnectOnError = state;
        }

        /// <summary>
        /// The order is fixed: check that the port exists, open the port, read the address, switch
        /// all outputs off, then select PWM mode.
        /// </summary>
        public override void Connect()
        {
            var serialPorts = SerialPort.GetPortNames();
            // An unknown name fails here, before any earlier port is closed.
            if (!serialPorts.Contains(ComPort))
            {
                throw new InvalidOperationException($"Specified COM port '{ComPort}' for vision lamp does not exist.");
            }

            // Closes a port left by a previous Connect so the old handle is not left open.
            _uart?.Close();
            // The third argument is CRLF, the same line ending that RunCommandBase appends; read
            // and write timeouts are 4 s each.
            _uart = new Uart(ComPort, Baudrate, "\r\n")
            {
                ReadTimeout = 4000,
                WriteTimeout = 4000
            };

            IsConnected = _uart.IsOpen;

            // These three calls are the first device round-trips; an error reply or no response
            // throws out of Connect after the port has already been opened.
            UpdateAddress();
            // Outputs are set to duty 0 before the mode is set, so the lamp starts dark.
            SetGlobalOffState();
            SetGlobalLedMode(VisionLampLedMode.Pwm);
        }

        /// <summary>
        /// Does nothing if no port is open; otherwise it tries to switch the outputs off and then
        /// close the port, logging failures instead of throwing.
        /// </summary>
        public override void Kill()
        {
            if (!IsConnected)
            {
                return;
            }

            // Attempts to kill without a guarantee to close the port
            try
            {
                // With retries off, the off command makes one attempt instead of up to three
                // reconnect cycles. Connect does not turn retries back on, so later sessions use
                // single attempts unless SetReconnectionOnErrorState(true) is called.
                SetReconnectionOnErrorState(false);

                // A failure here is only logged, so the port close below still runs.
                SetGlobalOffState();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Could not run clean sequence before killing.");
            }

            try
            {
                _uart.Close();
                Log.Information("Vision lamp '{ComPort}' was killed.", ComPort);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Vision lamp kill error.");
            }
        }

        /// <summary>
        /// Should be same as power on -> erase config
        /// </summary>
        public void Reset()
        {
            // Sent as the bare keyword; the device must reply "OK".
            RunSetCommand(VisionLampCommand.ResetDrivers);
        }

        /// <summary>
        /// Gets software version
        /// </summary>
        public string GetSwVersion()
        {
            // Returns the trimmed reply as-is; any text not starting with "ERR." is accepted.
            return RunGetCommand(VisionLampCommand.GetSwVersion);
        }

        /// <summary>
        /// Updates current address
        /// </summary>
        public void UpdateAddress()
        {
            // The reply must parse as an int, otherwise an InvalidOperationException is thrown and
            // Address is left unchanged.
            Address = RunGetCommand<int>(VisionLampCommand.GetLampAddress);
        }

        /// <summary>
        /// Checks for driver at address
        /// </summary>
        public bool IsDriverActive(int address)
        {
            // The address is checked locally, so an out-of-range value throws without any serial
            // traffic.
            ValidateAddress(address);

            return RunGetCommand<bool>(VisionLampCommand.IsDriverActive, address);
        }

        /// <summary>
        /// Returns list of active addresses of drivers
        /// </summary>
        public IEnumerable<int> GetActiveDrivers()
        {
            // The reply is a space-separated list of addresses; repeated spaces give empty chunks,
            // which the filter below skips, so "3  5 12" yields 3, 5 and 12.
            var valuesResponse = RunGetCommand(VisionLampCommand.DiscoverActiveDrivers);

            if (string.IsNullOrEmpty(valuesResponse))
            {
                return Enumerable.Empty<int>();
            }

            var integerValues = new List<int>();
            foreach (var chunk in valuesResponse.Split(ParameterDelimiter).Where(s => !string.IsNullOrWhiteSpace(s)))
            {
                // A single chunk that is not an integer aborts the whole result instead of being
                // skipped.
                if(!chunk.TryParse<int>(out var address))
                {
                    throw new InvalidOperationException($"Response chunk '{chunk}' is not a valid integer address.");
                }

                integerValues.Add(address);
            }
            return integerValues;
        }

        /// <summary>
        /// Because &amp;&amp; short-circuits, an out-of-range address returns false without a
        /// device query, instead of the exception IsDriverActive's validation would raise; an
        /// in-range address costs one isactive round-trip.
        /// </summary>
        public override bool IsAvailableAddress(int address)
        {
            // An address outside the lamp's range is not available, so ApplyPatternSet skips it.
            return address >= MinAddressValue && address <= MaxAddressValue && IsDriverActive(address);
        }

        /// <summary>
        /// Uses the device's discover reply, not a per-address scan.
        /// </summary>
        public override IEnumerable<int> GetAvailableAddresses()
        {
            return GetActiveDrivers();
        }

        /// <summary>
        /// Gets the duty cycle of a given group within an address
        /// </summary>
        public int GetDriverGroupDutyCycle(int address, int groupIdx)
        {
            ValidateAddress(address);
            ValidateGroupIndex(groupIdx);

            // For example address 5, group 2 sends "getdimgroup 5 2", and the reply must parse as
            // an int.
            return RunGetCommand<int>(VisionLampCommand.GetDriverGroupDutyCycle, address, groupIdx);
        }

        /// <summary>
        /// Gets the drivers' duty-cycle pattern of a given address
        /// </summary>
        public VisionLampDutyCyclePattern GetDriverDutyCyclePattern(int address)
        {
            ValidateAddress(address);

            // The reply is parsed by VisionLampDutyCyclePattern, which needs exactly eight
            // space-separated values.
            var response = RunGetCommand(VisionLampCommand.GetDriverDutyPattern, address);

            if(string.IsNullOrWhiteSpace(response))
            {
                throw new InvalidOperationException("Response was empty.");
            }

            return new VisionLampDutyCyclePattern(response);
        }

        /// <summary>
        /// Gets the drivers' led mode pattern on a given address
        /// </summary>
        public VisionLampLedModePattern GetDriverLedModePattern(int address)
        {
            ValidateAddress(address);

            // The reply must hold eight values, each a defined VisionLampLedMode, or the pattern
            // constructor throws.
            var response = RunGetCommand(VisionLampCommand.GetDriverLedModes, address);

            if (string.IsNullOrWhiteSpace(response))
            {
                throw new InvalidOperationException("Response was empty.");
            }

            return new VisionLampLedModePattern(response);
        }

        /// <summary>
        /// Turns off channels, like DutyCycle of 0
        /// </summary>
        public void SetGlobalOffState()
        {
            SetGlobalDutyCycle(0);
        }

        /// <summary>
        /// Sets duty-cycle of all drivers
        /// </summary>
        public void SetGlobalDutyCycle(int dutyCycle)
        {
            ValidateDutyCycle(dutyCycle);

            // For example 128 sends "dimall 128" followed by CRLF and expects "OK".
            RunSetCommand(VisionLampCommand.SetGlobalDutyCycle, dutyCycle);
        }

        /// <summary>
        /// Sets a comprehensive duty-cycle pattern to all the drivers.
        /// </summary>
        public void SetGlobalDutyCyclePattern(VisionLampDutyCyclePattern dutyCycles)
        {
            if (dutyCycles == null)
            {
                throw new ArgumentNullException(nameof(dutyCycles));
            }

            // The pattern's ToString output goes in as a single parameter, but it already contains
            // spaces, so the line reads as the keyword followed by eight values.
            RunSetCommand(VisionLampCommand.SetGlobalDutyCyclePattern, dutyCycles.ToString());
        }

        /// <summary>
        /// Sets the duty-cycle of the drivers at an address
        /// </summary>
        public void SetDriverDutyCycle(int address, int dutyCycle)
        {
            ValidateAddress(address);
            ValidateDutyCycle(dutyCycle);

            // For example address 5, duty 200 sends "dimaddr 5 200".
            RunSetCommand(VisionLampCommand.SetDriverDutyCycle, address, dutyCycle);
        }

        /// <summary>
        /// Sets an addressed duty-cycle pattern to a given address.
        /// </summary>
        public void SetDriverDutyCyclePattern(int address, VisionLampDutyCyclePattern pattern)
        {
            // The null check comes before address validation, so a null pattern gives
            // ArgumentNullException even when the address is also out of range.
            if (pattern == null)
            {
                throw new ArgumentNullException(nameof(pattern));
            }

            ValidateAddress(address);
            RunSetCommand(VisionLampCommand.SetDriverDutyCyclePattern, address, pattern.ToString());
        }

        /// <summary>
        /// Sets led PWM or TTL mode for all drivers
        /// </summary>
        public void SetGlobalLedMode(VisionLampLedMode ledMode)
        {
            // Catches integers cast to VisionLampLedMode that match no defined member.
            ValidateLedMode(ledMode);

            // The mode is sent as its numeric value, not its name.
            RunSetCommand(VisionLampCommand.SetGlobalLedMode, (int)ledMode);
        }

        /// <summary>
        /// Sets led PWM or TTL mode for all drivers of a given address
        /// </summary>
        public void SetDriverLedMode(int address, VisionLampLedMode ledMode)
        {
            ValidateAddress(address);
            ValidateLedMode(ledMode);

            RunSetCommand(VisionLampCommand.SetDriverLedMode, address, (int)ledMode);
        }

        public void SetDriverLedModePattern(int address, VisionLampLedModePattern pattern)
        {
            if(pattern == null)
            {
                throw new ArgumentNullException(nameof(pattern));
            }

            ValidateAddress(address);
            // Sends "ledmodegroup", the address and eight numeric modes, because
            // VisionLampLedModePattern renders each mode as its integer.
            RunSetCommand(VisionLampCommand.SetDriverLedModePattern, address, pattern.ToString());
        }

        public void SetGlobalLedModePattern(VisionLampLedModePattern pattern)
        {
            if (pattern == null)
            {
                throw new ArgumentNullException(nameof(pattern));
            }

            // Same as the addressed form but with "ledmodegroupall" and no address.
            RunSetCommand(VisionLampCommand.SetGlobalLedModePattern, pattern.ToString());
        }

        private void RunSetCommand(VisionLampCommand command, params object[] parameters)
        {
            // Passing true makes RunCommandBase require the exact "OK" reply.
            RunCommandBase(command, true, parameters);
        }

        private T RunGetCommand<T>(VisionLampCommand command, params object[] parameters) where T : struct
        {
            // This call still applies the "ERR." check; only the "OK" requirement is skipped.
            var response = RunGetCommand(command, parameters);
            if(string.IsNullOrWhiteSpace(response))
            {
                throw new InvalidOperationException($"Response to command '{command}' is empty.");
            }

            // Parsing uses the project's TryParse extension; text that does not parse throws and
            // names the target type.
            if (!response.TryParse<T>(out var value))
            {
                throw new InvalidOperationException($"Could not parse response '{response}' to type {typeof(T).Name}.");
            }

            return value;
        }

        private string RunGetCommand(VisionLampCommand command, params object[] parameters)
        {
            // Returns any reply that does not start with "ERR.", already trimmed by
            // SendReceiveString.
            return RunCommandBase(command, false, parameters);
        }

        /// <summary>
        /// Builds the command line, sends it, and turns an error reply or an unexpected set reply
        /// into an InvalidOperationException.
        /// </summary>
        private string RunCommandBase(VisionLampCommand command, bool expectsOkResponse, params object[] parameters)
        {
            if (!IsConnected)
            {
                throw new InvalidOperationException("Device is not properly initialized.");
            }

            // Build command string
            var builder = new StringBuilder(GetCommandString(command));
            // Each parameter is appended with ToString after one space; for example
            // SetDriverDutyCycle with (5, 200) becomes "dimaddr 5 200".
            if (parameters.Any())
            {
                foreach (var parameter in parameters)
                {
                    builder.Append(ParameterDelimiter);
                    builder.Append(parameter.ToString());
                }
            }

            // Delimiter
            builder.Append('\r');
            builder.Append('\n');

            var inputString = builder.ToString();

            // The logged text includes the trailing CRLF.
            Log.Debug("Lamp input: {Input}", inputString);
            var response = SendReceiveString(inputString);
            Log.Debug("Lamp response: {Response}", response);

            // The reply is already trimmed. This check runs before the OK check, so device errors
            // are reported for both get and set commands; Replace strips the prefix, so "ERR. bad
            // arg" becomes "bad arg".
            if (response.StartsWith(_invalidCommandResponsePrefix))
            {
                var invalidCommandResponse = response.Replace(_invalidCommandResponsePrefix, string.Empty).Trim();
                throw new InvalidOperationException($"Vision lamp returned: \"{invalidCommandResponse}\".");
            }
            else if(expectsOkResponse && !response.Equals(_setCommandResponse))
            {
                // The comparison is exact and case-sensitive, so replies such as "ok" or "OK."
                // fail a set command.
                throw new InvalidOperationException($"Command '{command}' expected an {_setCommandResponse} but received : \"{response}\".");
            }
            return response;
        }

        /// <summary>
        /// Sequence: flush, send a bare CRLF, wait, flush again, send the command and read the
        /// reply, wait, then reject an empty reply and trim it.
        /// </summary>
        private string SendReceiveString(string input)
        {
            if (string.IsNullOrWhiteSpace(input))
            {
                throw new ArgumentException($"'{nameof(input)}' cannot be null or whitespace.", nameof(input));
            }

            // Clears leftover input from earlier exchanges before the wake-up line is sent.
            _uart.FlushBuffers();

            // A bare CRLF goes out first; after DelayInMillis the buffers are flushed again, so
            // the real command starts on a fresh line with buffers cleared.
            var crlfSendSuccess = ReconnectOnError ?
                SendStringWithReconnect("\r\n") :
                SendStringSingleRequest("\r\n");
            // A false result, from SendStringSafe or after all retries, aborts before the real
            // command is sent.
            if (!crlfSendSuccess)
            {
                throw new InvalidOperationException("Could not send CRLF to Vision Lamp before actual send-receive command.");
            }

            // Blocks the calling thread for the delay.
            Task.Delay(DelayInMillis).Wait();
            _uart.FlushBuffers();

            // Both paths return null when they give up; that null is caught by the whitespace
            // check below as "No response".
            var response = ReconnectOnError ?
                SendReceiveWithReconnect(input) :
                SendReceiveSingleRequest(input);

            // The wait after the reply spaces out back-to-back commands.
            Task.Delay(DelayInMillis).Wait();

            if (string.IsNullOrWhiteSpace(response))
            {
                throw new InvalidOperationException("No response from vision lamp control.");
            }

            // Trimming removes line endings and padding, so the "OK" and "ERR." comparisons see
            // only the payload.
            return response.Trim();
        }

        /// <summary>
        /// Sends without retry mechanism
        /// </summary>
        private bool SendStringSingleRequest(string input)
        {
            // Any exception is logged and reported as false instead of being thrown.
            try
            {
                return _uart.SendStringSafe(input);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "An error occurred while sending-only request to port {COM}", _uart.COMPort);
                return false;
            }
        }

        /// <summary>
        /// Attempts to send again after each time the COM port is closed and re-opened again after some time
        /// Useful for timeouts related to the read thread
        /// </summary>
        private bool SendStringWithReconnect(string input)
        {
            var success = false;
            // Only an exception causes a retry; a plain false from SendStringSafe ends the loop at
            // once. If all 3 tries throw, the port goes through three close-and-reopen cycles and
            // the method returns false.
            for (int i = 0; i < ReconnectionMaxTries; i++)
            {
                try
                {
                    success = _uart.SendStringSafe(input);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Retrying port {COM} reconnection {Cur}/{Tot} in send-only method",
                        _uart.COMPort, i + 1, ReconnectionMaxTries);
                    // An exception thrown by Close or Open inside this catch is not caught here
                    // and propagates to the caller.
                    _uart.Close();
                    System.Threading.Thread.Sleep(ReconnectionDelay);
                    _uart.Open(false);
                    System.Threading.Thread.Sleep(ReconnectionDelay);

                    continue;
                }

                // Reached on the first try that does not throw, returning its result whether true
                // or false.
                return success;
            }

            Log.Error("Unable to reconnect port {COM} during send-only failure", _uart.COMPort);
            return false;
        }

        /// <summary>
        /// Sends without retry mechanism
        /// </summary>
        private string SendReceiveSingleRequest(string input)
        {
            try
            {
                // Returns null on any exception, which SendReceiveString then reports as no
                // response.
                return _uart.SendReceiveStringSafe(input);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "An error occurred while sending/receiving request to port {COM}", _uart.COMPort);
                return null;
            }
        }

        /// <summary>
        /// Attempts to send again after each time the COM port is closed and re-opened again after some time
        /// Useful for timeouts related to the read thread
        /// </summary>
        private string SendReceiveWithReconnect(string input)
        {
            // Returns the reply from the first try that does not throw, even if empty;
            // SendReceiveString rejects empty replies afterwards.
            for (int i = 0; i < ReconnectionMaxTries; i++)
            {
                try
                {
                    return _uart.SendReceiveStringSafe(input);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Retrying port {COM} reconnection {Cur}/{Tot} in send-receive method",
                        _uart.COMPort, i + 1, ReconnectionMaxTries);
                    _uart.Close();
                    System.Threading.Thread.Sleep(ReconnectionDelay);
                    _uart.Open(false);
                    System.Threading.Thread.Sleep(ReconnectionDelay);

                    continue;
                }
            }

            // Reached only after every try has thrown.
            Log.Error("Unable to reconnect port {COM} during send-receive failure", _uart.COMPort);
            return null;
        }

        // Static helpers
        public record VisionLampCommandData(string CommandStr);
        /// <summary>
        /// Maps each command to its keyword; GetCommandString is the only reader.
        /// </summary>
        private static readonly Dictionary<VisionLampCommand, VisionLampCommandData> _commandStringDic = new()
        {
            { VisionLampCommand.ResetDrivers, new(_resetCommandString) },
            { VisionLampCommand.GetSwVersion, new(_swVerCommandString) },
            { VisionLampCommand.GetLampAddress, new(_getAddrCommandString) },
            { VisionLampCommand.IsDriverActive, new(_isActiveCommandString) },
            { VisionLampCommand.DiscoverActiveDrivers, new(_discoverCommandString) },
            { VisionLampCommand.GetDriverGroupDutyCycle, new(_getDimGroupCommandString) },
            { VisionLampCommand.GetDriverDutyPattern, new(_getDimAddressCommandString) },
            { VisionLampCommand.GetDriverLedModes, new(_getLedModeAddressCommandString) },
            { VisionLampCommand.SetGlobalLedMode, new(_ledModeCommandString) },
            { VisionLampCommand.SetDriverLedMode, new(_ledModeAddressCommandString) },
            { VisionLampCommand.SetDriverLedModePattern, new(_ledModeGroupCommandString) },
            { VisionLampCommand.SetGlobalLedModePattern, new(_ledModeGroupAllCommandString) },
            { VisionLampCommand.SetGlobalDutyCycle, new(_dimAllCommandString) },
            { VisionLampCommand.SetGlobalDutyCyclePattern, new(_dimGroupAllCommandString) },
            { VisionLampCommand.SetDriverDutyCycle, new(_dimAddressCommandString) },
            { VisionLampCommand.SetDriverDutyCyclePattern, new(_dimGroupCommandString) }
        };

        public static string GetCommandString(VisionLampCommand command)
        {
            // An undefined value such as (VisionLampCommand)99 fails here; a defined member
            // without a dictionary entry fails at the lookup below instead.
            if(!Enum.IsDefined(command))
            {
                throw new InvalidOperationException($"Command {command} is not a valid vision lamp command.");
            }

            if (!_commandStringDic.TryGetValue(command, out var commandData))
            {
                throw new InvalidOperationException($"Could not find an associated string to the command '{command}'.");
            };

            return commandData.CommandStr;
        }

        private static void ValidateAddress(int address)
        {
            if (address < MinAddressValue || address > MaxAddressValue)
            {
                throw new ArgumentOutOfRangeException(nameof(address), $"Address must be between {MinAddressValue} and {MaxAddressValue}.");
            }
        }

        private static void ValidateGroupIndex(int groupIdx)
        {
            if (groupIdx < MinGroupIndexValue || groupIdx > MaxGroupIndexValue)
            {
                throw new ArgumentOutOfRangeException(nameof(groupIdx), $"Group index must be between {MinGroupIndexValue} and {MaxGroupIndexValue}.");
            }
        }

        /// <summary>
        /// Public, unlike the other validators, so other code can use the same 0 to 255 duty range.
        /// </summary>
        public static void ValidateDutyCycle(int dutyCycle)
        {
            if (dutyCycle < MinDutyCycleValue || dutyCycle > MaxDutyCycleValue)
            {
                throw new ArgumentOutOfRangeException(nameof(dutyCycle), $"Duty cycle must be between {MinDutyCycleValue} and {MaxDutyCycleValue}.");
            }
        }

        private static void ValidateLedMode(VisionLampLedMode ledMode)
        {
            if (!Enum.IsDefined(ledMode))
            {
                throw new ArgumentOutOfRangeException(nameof(ledMode), $"Vision led mode '{ledMode}' is not valid.");
            }
        }

        /// <summary>
        /// Turns off all addresses
        /// </summary>
        public override void SetOffState()
        {
            // The base class off hook is mapped to the global duty 0 command.
            SetGlobalOffState();
        }

        protected override void SetNoAddressPattern(string pattern, bool arePercentageValues)
        {
            // The pattern string and percentage flag are handed to VisionLampDutyCyclePattern,
            // whose base class parses them; the result is sent with "dimgroupall".
            SetGlobalDutyCyclePattern(new VisionLampDutyCyclePattern(pattern, arePercentageValues));
        }

        protected override void SetAddressedPattern(int address, string pattern, bool arePercentageValues)
        {
            // Same conversion as above, but the result is sent with "dimgroup" after the address
            // has been validated.
            SetDriverDutyCyclePattern(address, new VisionLampDutyCyclePattern(pattern, arePercentageValues));
        }

        /// <summary>
        /// Returns pattern string
        /// </summary>
        protected override string ParsePatternString(IVisionLightingPattern patternSet)
        {
            // Returns the pattern text unchanged; conversion to duty values happens later in
            // SetNoAddressPattern and SetAddressedPattern.
            return patternSet.Pattern;
        }

        public override string GenerateEmptyPatternString(int? address)
        {
            // The address is ignored; every address gets the same all-zero eight-channel pattern.
            return VisionLampDutyCyclePattern.GenerateEmptyPattern().ToString();
        }

        public static List<SerialPortDescription> GetLampComPorts()
        {
            // Static and independent of any connection, so it can find candidate ports before
            // SetPortProperties and Connect.
            return SerialPortUtilities.GetComPortsByVIDAndPID(VendorID, AssignedPID);
        }
    }
}
