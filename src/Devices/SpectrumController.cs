using System;
using System.Drawing;
using System.Linq;
using System.Runtime.Versioning;
using System.Security;
using System.Text;
using GALMEZA.CommonModels;
using GALMEZA.Comm.Uart;
using GALMEZA.Hardware.Models;
using GALMEZA.Utilities;
using GALMEZA.Utilities.Uart;
using Serilog;

namespace GALMEZA.Hardware.Devices
{
	/// <summary>
	/// Device class for accessing the spectrum device through the UART interface.
	/// </summary>
	[SupportedOSPlatform("Windows")]
	public class SpectrumController : Device
	{
		/// <summary>
		/// The vendor id of the spectrum querry control.
		/// </summary>
		public const int SpectrumVendorId = 1240;
		/// <summary>
		/// The product id of the spectrum querry control.
		/// </summary>
		public const int SpectrumProductId = 520;
		/// <summary>
		/// The command used to initialize the spectrum query servicer.
		/// </summary>
		public const string _initializationCommand = "?";
		private const string _createLayerCommand = "lCreate"; // [fx] [start] [end] [red] [green] [blue]
		private const string _createIndexedLayerCommand = "lCreateIdx";
		private const string _deleteLayerCommand = "lDelete"; // [fx]
		private const string _deleteAllLayersCommand = "lClear";
		private const string _createEmptyLayerCommand = "lCreateEmpty";
		private const string _setLayerFunctionCommand = "lSetFX"; // [layer] [fx]
		private const string _setLayerColorCommand = "lSetColor"; // [layer] [red] [green] [blue] [isbg]

		/// <summary>
		/// The set layer period command =>  [layer] [period]
		/// </summary>
		private const string _setLayerPeriodCommand = "lPeriod";

		/// <summary>
		/// The add layer new region command => [layer] [start] [end]
		/// </summary>
		private const string _addLayerRegionCommand = "lColRange";

		/// <summary>
		/// The remove layer region command => [layer] [start] [end]
		/// </summary>
		private const string _clearAllLayerRegionsCommand = "lColClear";

		/// <summary>
		/// The enable layer command => [layer]
		/// </summary>
		public const string _enableLayerCommand = "lEnable";

		/// <summary>
		/// The disable layer command => [layer]
		/// </summary>
		public const string _disableLayerCommand = "lDisable";

		/// <summary>
		/// The enable all layers command.
		/// </summary>
		public const string _enableAllLayersCommand = "lEnableAll";

		/// <summary>
		/// The disable all layers command.
		/// </summary>
		public const string _disableAllLayersCommand = "lDisableAll";

		/// <summary>
		/// Toggles the internal main LED curve used by the renderer.
		/// </summary>
		private const string _setGammaCorrectionCommand = "lGammaCorrection";

		private const char _commandPayloadTerminator = '\r';
		private const string _commandResponseTerminator = "\r\n";

		private const string _acceptedCommandResponse = "OK";
		private const string _invalidCommandResponse = "ERR";
		private const string _unknownCommandResponse = "*** Command Processor: unknown command. ***";

		private Uart _uart;

		/// <summary>
		/// The baudrate of the device.
		/// </summary>
		public int Baudrate { get; private set; }
		/// <summary>
		/// Whether to search the appropriate port during the connection attempt.
		/// </summary>
		public bool SearchPortDuringConnectionAttempt { get; private set; }
		/// <summary>
		/// The com port for the device.
		/// </summary>
		public string ComPort { get; private set; }

		/// <summary>
		/// Whether to throw exception on error.
		/// </summary>
		public bool ThrowExOnError { get; set; }

		/// <inheritdoc/>
		public override bool IsConnected => _uart?.IsOpen ?? false;

		/// <inheritdoc/>
		public override HardwareDeviceType DeviceType => HardwareDeviceType.Spectrum;

		/// <summary>
		/// The gamma correction config.
		/// </summary>
		public bool GammaCorrectionConfig { get; private set; }

		/// <summary>
		/// The last sent msg to the specrum.
		/// </summary>
		public string LastSentMsg { get; private set; }

		/// <summary>
		/// The chroma config.
		/// </summary>
		public ChromaConfigDescriptor PixelConfig { get; protected set; }

		/// <summary>
		/// The base spectrum controller constructor.
		/// </summary>
		public SpectrumController()
		{
			// Address comes from the base Device, so the name follows it. The parameterised constructor
			// does not set Name this way.
			Name = $"Spectrum{Address}";
			PixelConfig = ChromaConfigDescriptor.Default();
			GammaCorrectionConfig = false;
			SearchPortDuringConnectionAttempt = false;
		}

		/// <summary>
		/// The spectrum constructor.
		/// </summary>
		/// <param name="commPort">The com port to which the com port is connected.</param>
		/// <param name="baudrate">The baudrate of the com port.</param>
		/// <param name="chromaConfig">The device chroma configuration.</param>
		public SpectrumController(string commPort, int baudrate, ChromaConfigDescriptor chromaConfig = null, bool gammaCorrectionConfig = false)
		{
			SetPortProperties(commPort, baudrate);
			SetChromaConfig(chromaConfig);
			SetGammaCorrectionConfig(gammaCorrectionConfig);
		}

		/// <summary>
		/// Sets the port properties.
		/// </summary>
		/// <param name="commPort">The com port to which the device is connected.</param>
		/// <param name="baudRate">The device's baudrate.</param>
		public void SetPortProperties(string commPort, int baudrate)
		{
			ComPort = commPort;
			Baudrate = baudrate;
			SearchPortDuringConnectionAttempt = false;
		}

		/// <summary>
		/// Sets the port properties to an automatic mode. In this case, during connection, the port and baudrate will be acquired automatically.
		/// </summary>
		/// <param name="baudrate">The automatically found device's baudrate.</param>
		public void SetAutoPortProperties(int baudrate)
		{
			ComPort = string.Empty;
			SearchPortDuringConnectionAttempt = true;
			Baudrate = baudrate;
		}

		/// <summary>
		/// Configures the spectrum's chroma config.
		/// </summary>
		/// <param name="config">The chroma config.</param>
		public void SetChromaConfig(ChromaConfigDescriptor config = null)
		{
			// A null config falls back to the default, so PixelConfig is never null after this
			// call.
			PixelConfig = config ?? ChromaConfigDescriptor.Default();
		}

		/// <summary>
		/// Configures the spectrum's gamma correction.
		/// </summary>
		/// <param name="gammaCorrectionConfig">The gamma correction config.</param>
		private void SetGammaCorrectionConfig(bool gammaCorrectionConfig)
		{
			GammaCorrectionConfig = gammaCorrectionConfig;
		}

		#region Connection
		/// <summary>
		/// Connects the spectrum device to the porte with the desired baudrate.
		/// </summary>
		/// <exception cref="InvalidOperationException"></exception>
		public void Connect(bool setIdlePreset = true)
		{
			if (PixelConfig == null)
				throw new InvalidOperationException("Device does not have a valid configuration.");

			if (SearchPortDuringConnectionAttempt)
			{
				ComPort = SerialPortUtilities.GetFirstPortWithVIDAndPID(SpectrumVendorId, SpectrumProductId);
				if (!string.IsNullOrEmpty(ComPort))
					Log.Information("Located spectrum device through VID and PID search. COM: {ComPort}", ComPort);
				// The search runs once. Later Connect calls reuse the found port unless
				// SetAutoPortProperties is called again. If nothing was found, ComPort stays empty
				// and the Uart is built with it.
				SearchPortDuringConnectionAttempt = false;
			}

			_uart?.Close();
			_uart = new Uart(ComPort, Baudrate, _commandResponseTerminator)
			{
				ReadTimeout = 2000,
				WriteTimeout = 500
			};

			// The handshake must come before any layer traffic. Its failure is logged and never
			// thrown, and it does nothing if the port did not open.
			InitializeThroughCommand();

			// The handshake and all later commands during connect run with ThrowExOnError off. A
			// failing command is then only logged, so connect finishes even when the device
			// rejects some setup. The caller's flag is restored when Connect returns.
			bool throwExOnError = ThrowExOnError;
			ThrowExOnError = false;
			try
			{
				SendGammaCorrection(GammaCorrectionConfig);
			}
			catch (Exception ex)
			{
				Log.Error(ex, "Could not set gamma correction state during initialization.");
			}

			if (setIdlePreset)
			{
				// This clears everything first so that each region's idle layer below can be
				// created with clearAllLayers false and none of them wipes the others.
				DeleteAllLayers();
				if (PixelConfig.NestRegions == null || !PixelConfig.NestRegions.Any())
				{
					Log.Warning("No nest regions to apply.");
					// An empty or null region list leaves the strip with no layers at all after
					// the clear above.
					ThrowExOnError = throwExOnError;
					return;
				}
				foreach (ChromaRegion r in PixelConfig.NestRegions)
				{
					// Range overload, so no nestIndex is sent and each layer is appended with
					// lCreate.
					ApplyPreset(ChromaPresetType.Idle, r.Start, r.End, false);
				}
			}
			ThrowExOnError = throwExOnError;
		}


		/// <summary>
		/// Kills the connection to the spectrum.
		/// </summary>
		public void Kill(bool setDefaultPreset = true)
		{
			if (!IsConnected)
				return;
			if (PixelConfig == null)
				throw new InvalidOperationException("Device does not have a configuration.");
			// The default preset runs without region bounds checks. An empty NestRegions makes Min
			// throw here, which is caught and only rethrown when ThrowExOnError is set.
			try
			{
				if (setDefaultPreset)
				{
					// Clear lcd effects
					ApplyPresetOnAllRegions(ChromaPresetType.Default);
				}
			}
			catch (Exception ex)
			{
				Log.Error(ex, "Spectrum kill error.");
				// Allow continuing if not throwing an exception on error
				if (ThrowExOnError)
					throw;
			}
			finally
			{
				// The port is closed even when the preset failed.
				_uart.Close();
			}
			Log.Information("Spectrum {Name} was killed", Name);
		}
		#endregion Connection

		#region Methods
		/// <summary>
		/// Applies a specified preset to a desired nest.
		/// </summary>
		/// <param name="chromaPreset">The chroma preset.</param>
		/// <param name="nestIndex">The target nest.</param>
		/// <param name="clearAllLayers">If to clear all the layer from the current configuration.</param>
		/// <exception cref="InvalidOperationException"></exception>
		public void ApplyPreset(ChromaPresetType chromaPreset, int nestIndex, bool clearAllLayers)
		{
			if (PixelConfig == null)
				throw new InvalidOperationException("Device does not have a configuration.");

			// Only the upper bound is checked. A negative index fails in the list indexer instead.
			if (nestIndex >= PixelConfig.NestRegions.Count)
				throw new InvalidOperationException($"No region specified by nest with index {nestIndex}.");

			// Fetch desired preset
			ChromaPresetDescriptor p = PixelConfig.Presets.FirstOrDefault(p => p.Type == chromaPreset);
			ChromaRegion r = PixelConfig.NestRegions[nestIndex];

			// nestIndex is passed on as the layer index, so this overload creates the layer with
			// lCreateIdx at that slot.
			ApplyPresetBase(p, r.Start, r.End, clearAllLayers, nestIndex);
		}
		/// <summary>
		/// Applies the preset in the specified location.
		/// </summary>
		/// <param name="chromaPreset">The chroma preset.</param>
		/// <param name="start">The start color.</param>
		/// <param name="end">The end color.</param>
		/// <param name="clearAllLayers">If to clear all the layer from the current configuration.</param>
		/// <exception cref="InvalidOperationException"></exception>
		public void ApplyPreset(ChromaPresetType chromaPreset, int start, int end, bool clearAllLayers)
		{
			if (PixelConfig == null)
				throw new InvalidOperationException("Device does not have a configuration.");

			// Fetch desired preset
			ChromaPresetDescriptor p = PixelConfig.Presets.FirstOrDefault(p => p.Type == chromaPreset);

			ApplyPresetBase(p, start, end, clearAllLayers);
		}

		/// <summary>
		/// Applies the preset on all regions.
		/// </summary>
		/// <param name="idlePreset"></param>
		/// <param name="clearAllLayers"></param>
		public void ApplyPresetOnAllRegions(ChromaPresetType chromaPreset, bool clearAllLayers = true)
		{
			// One layer covers the lowest start to the highest end across all regions. For regions
			// 0–9 and 20–29, this is a single layer spanning 0–29, including the gap between them.
			int start = PixelConfig.NestRegions.Min(r => r.Start);
			int end = PixelConfig.NestRegions.Max(r => r.End);
			ApplyPreset(chromaPreset, start, end, clearAllLayers);
		}
		private void ApplyPresetBase(ChromaPresetDescriptor preset, int start, int end, bool clearAllLayers, int? nestIndex = null)
		{
			// An unknown preset type is silently ignored, and no layers are cleared.
			if (preset == null)
				return;
			if (clearAllLayers)
				DeleteAllLayers();

			// Create desired preset as all nest layer
			Color color = ColorUtilities.StringToColor(preset.ColorStr);
			// Without a nestIndex the layer is appended with plain lCreate.
			CreateLayer(preset.Fx, start, end, color, nestIndex);
		}

		/// <summary>
		/// Creates a new layer at the end of the chain.
		/// </summary>
		/// <param name="fx">The layer effect.</param>
		/// <param name="start">The start of the effect.</param>
		/// <param name="end">The end of the effect.</param>
		/// <param name="color">The layer's color.</param>
		public void CreateLayer(ChromaFXType fx, int start, int end, Color? color = null, int? layerIdx = null)
		{
			// A missing colour creates a black layer (0,0,0).
			Color c = color ?? Color.Black;
			CreateLayer(fx, start, end, c.R, c.G, c.B, layerIdx);
		}
		/// <summary>
		/// Creates a new layer at the end of the chain.
		/// </summary>
		/// <param name="fx">The layer effect.</param>
		/// <param name="start">The start of the effect.</param>
		/// <param name="end">The end of the effect.</param>
		/// <param name="red">The red color channel.</param>
		/// <param name="grn">The green color channel.</param>
		/// <param name="blu">The blu color channel.</param>
		public void CreateLayer(ChromaFXType fx, int start, int end, byte red, byte grn, byte blu, int? layerIdx = null)
		{
			// A null index appends the layer to the end of the chain. A given index uses the
			// indexed command with the index sent first.
			if (layerIdx == null)
				SendReceive(_createLayerCommand, (int)fx, start, end, red, grn, blu);
			else
				SendReceive(_createIndexedLayerCommand, layerIdx.Value, (int)fx, start, end, red, grn, blu);
		}
		/// <summary>
		/// Creates an empty layer at the end of the chain.
		/// </summary>
		public void CreateEmptyLayer()
		{
			SendReceive(_createEmptyLayerCommand);
		}
		/// <summary>
		/// Deletes the specified layer.
		/// </summary>
		/// <param name="layerIdx">The layer index.</param>
		public void DeleteLayer(int layerIdx)
		{
			SendReceive(_deleteLayerCommand, layerIdx);
		}
		/// <summary>
		/// Deletes all the layers.
		/// </summary>
		public void DeleteAllLayers()
		{
			SendReceive(_deleteAllLayersCommand);
		}
		/// <summary>
		/// Sets the layer's effect.
		/// </summary>
		/// <param name="layerIdx">The layer index.</param>
		/// <param name="newFX">The new layer effect.</param>
		public void SetLayerFX(int layerIdx, ChromaFXType newFX)
		{
			SendReceive(_setLayerFunctionCommand, layerIdx, (int)newFX);
		}
		/// <summary>
		/// Sets the specified layer's color.
		/// </summary>
		/// <param name="layerIdx">The layer's index.</param>
		/// <param name="color">The layer's new color.</param>
		/// <param name="isBackground">Whether the color is applied to the layer background.</param>
		public void SetLayerColor(int layerIdx, Color color, bool isBackground)
		{
			SetLayerColor(layerIdx, color.R, color.G, color.B, isBackground);
		}
		/// <summary>
		/// Sets the specified layer's color.
		/// </summary>
		/// <param name="layerIdx">The layer's index.</param>
		/// <param name="red">The red color channel.</param>
		/// <param name="grn">The green color channel.</param>
		/// <param name="blu">The blu color channel.</param>
		/// <param name="isBackground">Whether the color is applied to the layer background.</param>
		public void SetLayerColor(int layerIdx, byte red, byte grn, byte blu, bool isBackground)
		{
			// Booleans go over the wire as "1" or "0", not as .NET's "True" or "False".
			SendReceive(_setLayerColorCommand, layerIdx, red, grn, blu, isBackground ? "1" : "0");
		}
		/// <summary>
		/// Sets the FX speed. A higher value is a faster speed.
		/// </summary>
		/// <param name="layerIdx">The layer's index.</param>
		/// <param name="value">The new speed.</param>
		public void SetLayerPeriod(int layerIdx, int periodInMillis)
		{
			SendReceive(_setLayerPeriodCommand, layerIdx, periodInMillis);
		}
		/// <summary>
		/// Adds a new region for the layer.
		/// </summary>
		/// <param name="layerIdx">The layer's index.</param>
		/// <param name="start">The region start.</param>
		/// <param name="end">The region end.</param>
		public void AddLayerRegion(int layerIdx, int start, int end)
		{
			SendReceive(_addLayerRegionCommand, layerIdx, start, end);
		}
		/// <summary>
		/// Clears all the layers regions.
		/// </summary>
		/// <param name="layerIdx">The layer's index.</param>
		public void RemoveAllLayerRegions(int layerIdx)
		{
			SendReceive(_clearAllLayerRegionsCommand, layerIdx);
		}
		/// <summary>
		/// Enables the layer at the specified index.
		/// </summary>
		/// <param name="layerIdx">The layer's index.</param>
		public void EnableLayer(int layerIdx)
		{
			SendReceive(_enableLayerCommand, layerIdx);
		}
		/// <summary>
		/// Disables the layer at the specified index.
		/// </summary>
		/// <param name="layerIdx">The layer's index</param>
		public void DisableLayer(int layerIdx)
		{
			SendReceive(_disableLayerCommand, layerIdx);
		}
		/// <summary>
		/// Enables all the layers.
		/// </summary>
		public void EnableAllLayers()
		{
			SendReceive(_enableAllLayersCommand);
		}
		/// <summary>
		/// Disables all the layers.
		/// </summary>
		public void DisableAllLayers()
		{
			SendReceive(_disableAllLayersCommand);
		}

		/// <summary>
		/// Sets the main LED gamma correction state and updates the stored value.
		/// </summary>
		/// <param name="state">The gamma correction state to apply.</param>
		public void SetGammaCorrectionState(bool state)
		{
			SetGammaCorrectionConfig(state);
			// The stored value changes even if sending fails or the device is disconnected. It is
			// resent on the next Connect.
			SendGammaCorrection(state);
		}

		private void SendGammaCorrection(bool state)
		{
			SendReceive(_setGammaCorrectionCommand, state ? "1" : "0");
		}

		#endregion Methods

		/// <summary>
		/// Performs the one-time command-mode entry handshake before ordinary traffic begins.
		/// </summary>
		private void InitializeThroughCommand()
		{
			if (!IsConnected)
				return;

			string initializationPayload = BuildCommandPayload(_initializationCommand);
			try
			{
				SendReceivePayload(initializationPayload);
			}
			catch(Exception ex)
			{
				Log.Error(ex, "Could not initialize spectrum.");
			}
		}
		/// <summary>
		/// Every command is silently dropped while disconnected. Errors are logged and rethrown
		/// only when ThrowExOnError is set.
		/// </summary>
		private void SendReceive(string command, params object[] arguments)
		{
			if (!IsConnected)
				return;

			string payload = BuildCommandPayload(command, arguments);
			// This is recorded before sending, so it holds the last attempted payload even if the
			// exchange failed.
			LastSentMsg = payload;
			try
			{
				ValidateResponse(SendReceivePayload(payload), command, payload);
			}
			catch (Exception ex)
			{
				Log.Error(ex, "Spectrum unknown error while requesting command '{Message}'.", payload);
				if (ThrowExOnError)
					throw;
			}
		}

		/// <summary>
		/// Maps semantic firmware responses onto exceptions while preserving the raw payload/response context.
		/// </summary>
		/// <param name="response">The trimmed firmware response.</param>
		/// <param name="command">The command name associated with the payload.</param>
		/// <param name="payload">The exact ASCII payload that was sent.</param>
		private static void ValidateResponse(string response, string command, string payload)
		{
			// Only an exact, case-sensitive "OK" counts as success. Any other text maps to an
			// exception.
			if (_acceptedCommandResponse.Equals(response))
				return;

			Exception exception = response switch
			{
				_invalidCommandResponse =>
					new SpectrumOperationException("Operation resulted in error.", payload, response),
				_unknownCommandResponse =>
					new InvalidOperationException($"Invalid spectrum command '{command}'."),
				_ =>
					new InvalidOperationException($"Unhandled spectrum response: '{response}' to payload: '{payload}'.")
			};

			throw exception;
		}

		/// <summary>
		/// Sends one already-built command payload and waits for the device response string.
		/// </summary>
		/// <param name="payload">The raw ASCII payload to send.</param>
		/// <returns>The device response with wrapper whitespace removed.</returns>
		private string SendReceivePayload(string payload)
		{
			if (string.IsNullOrWhiteSpace(payload))
				throw new ArgumentException("'payload' cannot be null or whitespace.", nameof(payload));

			Log.Verbose("Spectrum payload : {Payload}", payload);

			// Some spectrum firmware builds can emit delayed ready/publisher chatter before the actual command
			// response. Prefer the retry path first, then fall back to a plain read only if needed.
			string response = _uart.SendReceiveRetried(payload);
			// An empty result from the retried exchange falls back to one plain read. Only if both
			// are empty is the exchange treated as failed.
			if (string.IsNullOrEmpty(response))
				response = _uart.ReadLine(false);
			if (string.IsNullOrEmpty(response))
				throw new InvalidOperationException("Response from spectrum was null");

			Log.Verbose("Spectrum response: {Response}", response);

			// A leading '>' prompt is stripped before comparing. For example, ">OK" becomes "OK",
			// and ">lClear" becomes "lClear" so it can match the echo check below.
			if (response.StartsWith(">"))
				response = response[1..];
			// Some firmware echoes the sent command before answering. If the trimmed line equals
			// the trimmed payload, it is the echo and the real response is the next line.
			if (response.Trim().Equals(payload.Trim()))
				response = _uart.ReadLine(false);
			return response?.Trim();
		}

		/// <summary>
		/// Builds the wire-format command payload shared by the device wrapper methods.
		/// </summary>
		/// <param name="command">The spectrum command name.</param>
		/// <param name="arguments">The signed parameters appended to the command.</param>
		/// <returns>A space-delimited ASCII payload terminated by the private command terminator.</returns>
		private static string BuildCommandPayload(string command, params object[] arguments)
		{
			if (string.IsNullOrWhiteSpace(command))
				throw new ArgumentException("'command' cannot be null or whitespace.", nameof(command));

			StringBuilder payloadBuilder = new(command);
			foreach (object argument in arguments)
			{
				if (argument == null)
					throw new InvalidOperationException("At least one argument is null.");
				payloadBuilder.Append(' ');
				// Arguments are written with their default ToString. Bytes and ints come out as
				// decimal text, for example "lCreate 1 0 29 255 0 0\r".
				payloadBuilder.Append(argument);
			}
			// Only '\r' ends a command, while responses are split on "\r\n".
			payloadBuilder.Append(_commandPayloadTerminator);
			return payloadBuilder.ToString();

		}
	}
}
