/*
 * Drives a Veneno 32 Pro device over the inherited Ethernet link. Each operation packs a command
 * code and one-byte arguments into a buffer, exchanges it with SendReceive, and requires a reply
 * of the expected length whose first byte is SUCCESS_RESULT. I/O methods address a port and bit by
 * address and index alone, and lighting methods turn presets from PixelConfig into layers over
 * start–end ranges. Connect pushes the stored gamma setting, clears layers and lays the Idle
 * preset on each nest region; Disconnect lays the Default preset before closing the link. Failures
 * are logged and rethrown as VenenoCommandException, with the cause kept inside.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Runtime.Versioning;
using GALMEZA.CommonModels;
using GALMEZA.Extensions;
using GALMEZA.Hardware.Models;
using GALMEZA.Utilities;
using Serilog;

namespace GALMEZA.Hardware.Devices.VenenoPro;

public class VenenoProController : VenenoEthernetDeviceBase
{
	public override string DeviceBaseName => "VenenoPro";

	public override int MemoryLength => 256;
	public override int MemoryArrayLength => 32;

	/// <summary>
	/// First reply byte that marks success; every command below treats any other value as failure.
	/// </summary>
	public const byte SUCCESS_RESULT = 0x01;

	public override HardwareDeviceType DeviceType => HardwareDeviceType.Veneno32Pro;

	/// <summary>
	/// Gamma state kept on the controller and resent by Connect; only SetGammaCorrectionConfig and
	/// SetGammaCorrectionState change it.
	/// </summary>
	public bool GammaCorrectionConfig { get; private set; }
	/// <summary>
	/// Only this class and its subclasses can assign it directly; outside code goes through
	/// SetChromaConfig. Connect leaves it null when unset, while Disconnect fills in the default.
	/// </summary>
	public ChromaConfigDescriptor? PixelConfig { get; protected set; }

	/// <summary>
	/// The attribute lets the platform compatibility analyzer warn callers that use this
	/// constructor outside Windows.
	/// </summary>
	[SupportedOSPlatform("windows")]
	public VenenoProController(string v32IP, string? pcIP = null, int v32Port = 9865, int pcPort = 10000)
		: base(v32IP, pcIP, v32Port, pcPort)
	{
	}

	public VenenoProController()
	{
	}

	/// <summary>
	/// Null installs the default descriptor, so afterwards PixelConfig is non-null.
	/// </summary>
	public void SetChromaConfig(ChromaConfigDescriptor? config = null)
	{
		PixelConfig = config ?? ChromaConfigDescriptor.Default();
	}

	/// <summary>
	/// Records the value first, then sends it. If the send throws, the stored value still holds and
	/// the next Connect tries again.
	/// </summary>
	public void SetGammaCorrectionState(bool state)
	{
		SetGammaCorrectionConfig(state);
		SetGammaCorrectionCommand(state);
	}

	public void SetGammaCorrectionConfig(bool gammaCorrectionConfig)
	{
		this.GammaCorrectionConfig = gammaCorrectionConfig;
	}

	/// <summary>
	/// The base makes the connection first, and all device setup is skipped when it fails. A gamma
	/// error is logged without stopping the lighting setup.
	/// </summary>
	public override void Connect(bool blocking = false, int connectionTimeout = -1)
	{
		base.Connect(blocking, connectionTimeout);

		if (!IsConnected)
			return;

		try
		{
			SetGammaCorrectionState(GammaCorrectionConfig);
		}
		catch (Exception ex)
		{
			Log.Error(ex, "Could not set gamma correction state during initialization.");
		}

		ApplyConnectedSpectrumLayerPreset();
	}

	/// <summary>
	/// Layer deletion errors are logged and the presets still go out. A null PixelConfig ends the
	/// sequence with a warning here; no default is substituted, unlike the disconnect path.
	/// </summary>
	private void ApplyConnectedSpectrumLayerPreset()
	{
		try
		{
			DeleteAllLightingLayers();
		}
		catch (Exception ex)
		{
			Log.Error(ex, "Could not delete lighting layers during initialization.");
		}

		if (PixelConfig == null)
		{
			Log.Warning("No pixel configuration found to apply after connection.");
			return;
		}

		if (PixelConfig.NestRegions == null || !PixelConfig.NestRegions.Any())
		{
			Log.Warning("No nest regions to apply after connection.");
			return;
		}

		// The whole loop shares one try, so an error on one region leaves the later regions
		// without an Idle layer.
		try
		{
			foreach (var nest in PixelConfig.NestRegions)
			{
				// Passing false keeps the layers already created for earlier regions.
				ApplyLightingPreset(ChromaPresetType.Idle, nest.Start, nest.End, false);
			}
		}
		catch (Exception ex)
		{
			Log.Error(ex, "Could not apply idle preset during initialization.");
		}
	}

	/// <summary>
	/// The Default preset must go out while the link is still open, so it runs before
	/// base.Disconnect.
	/// </summary>
	public override void Disconnect()
	{
		ApplyDisconnectedSpectrumLayerPreset();
		base.Disconnect();
	}

	private void ApplyDisconnectedSpectrumLayerPreset()
	{
		if (!IsConnected)
		{
			Log.Warning("Veneno 32 pro disconnected, no need to restore lighting default preset.");
			return;
		}

		// Errors anywhere, including the initial clear, are logged and swallowed, so
		// base.Disconnect always runs. A failed clear skips all presets.
		try
		{
			DeleteAllLightingLayers();

			// A null configuration is replaced here, so the regions and presets come from the
			// default descriptor.
			if (PixelConfig == null)
			{
				PixelConfig = ChromaConfigDescriptor.Default();
			}

			if (PixelConfig.NestRegions == null || !PixelConfig.NestRegions.Any())
			{
				Log.Warning("No nest regions to apply before disconnection.");
				return;
			}

			foreach (var nest in PixelConfig.NestRegions)
			{
				ApplyLightingPreset(ChromaPresetType.Default, nest.Start, nest.End, false);
			}
		}
		catch (Exception ex)
		{
			Log.Error(ex, "Could not apply idle preset during disconnection.");
		}
	}

	/// <summary>
	/// Two-byte frame, the command then 1 or 0, answered by a single status byte.
	/// </summary>
	private void SetGammaCorrectionCommand(bool state)
	{
		try
		{
			byte[] response;
			byte[] tx = new byte[8];
			int count = 0;
			tx[count++] = (byte)V32Commands.SetGammaCorrection;
			tx[count++] = (byte)(state ? 1 : 0);
			if (SendReceive(tx, count, out response, 500) != 1)
			{
				throw new InvalidOperationException("Could not set gamma correction. More or less than 1 byte received.");
			}
			if (response[0] != SUCCESS_RESULT)
			{
				throw new InvalidOperationException("Could not set gamma correction. Operation resulted in fail.");
			}
		}
		catch (Exception ex)
		{
			// Every failure, from SendReceive or the checks above, is logged with the device
			// endpoint and rethrown wrapped, so callers see one exception type.
			Log.Error(ex, "Could not set gamma correction to veneno @ {Ip}:{Port}.", IP, Port);
			throw new VenenoCommandException($"Could not set gamma correction to veneno @ {IP}:{Port}", ex);
		}
	}

	/// <summary>
	/// The frame is command, address, index. The reply must be status plus one data byte, and any
	/// nonzero data byte reads as true.
	/// </summary>
	public bool GetOutputBit(int address, int index)
	{
		try
		{
			byte[] response;
			byte[] tx = new byte[8];
			int count = 0;
			tx[count++] = (byte)V32Commands.GetOutputBit;
			tx[count++] = (byte)address;
			tx[count++] = (byte)index;
			if (SendReceive(tx, count, out response, 500) != 2)
			{
				throw new InvalidOperationException("Could not read output bit. More or less than 2 bytes received.");
			}
			if (response[0] != SUCCESS_RESULT)
			{
				throw new InvalidOperationException("Could not read output bit. Operation resulted in fail.");
			}

			return response[1] != 0;
		}
		catch (Exception ex)
		{
			Log.Error(ex, "Could not get output bit to veneno @ {Ip}:{Port}.", IP, Port);
			throw new VenenoCommandException($"Could not get output bit to veneno @ {IP}:{Port}", ex);
		}
	}

	/// <summary>
	/// Rejects an index outside 0–7 before any I/O, so the ArgumentOutOfRangeException reaches
	/// callers unwrapped. The 4-byte frame is command, address, index, state.
	/// </summary>
	public void SetOutputBit(int address, int index, bool state)
	{
		if (index < 0 || index > 7)
		{
			throw new ArgumentOutOfRangeException("index", "Index must be between 0 and 7");
		}
		try
		{
			byte[] response;
			byte[] tx = new byte[4];
			int count = 0;
			tx[count++] = (byte)V32Commands.SetOutputBit;
			tx[count++] = (byte)address;
			tx[count++] = (byte)index;
			tx[count++] = (byte)(state ? 1 : 0);
			if (SendReceive(tx, count, out response, 500) != 1)
			{
				throw new InvalidOperationException("Could not write output bit. More or less than 1 byte received.");
			}
			if (response[0] != SUCCESS_RESULT)
			{
				throw new InvalidOperationException("Could not write output bit. Operation resulted in fail.");
			}
		}
		catch (Exception ex)
		{
			Log.Error(ex, "Could not set output bit to veneno @ {Ip}:{Port}.", IP, Port);
			throw new VenenoCommandException($"Could not set output bit to veneno @ {IP}:{Port}", ex);
		}
	}

	/// <summary>
	/// Returns the second reply byte, the whole output port as it stands.
	/// </summary>
	public byte GetOutputPort(int address)
	{
		try
		{
			byte[] response;
			byte[] tx = new byte[8];
			int count = 0;
			tx[count++] = (byte)V32Commands.GetOutputPort;
			tx[count++] = (byte)address;
			if (SendReceive(tx, count, out response, 500) != 2)
			{
				throw new InvalidOperationException("Could not read output port. More or less than 2 bytes received.");
			}
			if (response[0] != SUCCESS_RESULT)
			{
				throw new InvalidOperationException("Could not read output port. Operation resulted in fail.");
			}

			return response[1];
		}
		catch (Exception ex)
		{
			Log.Error(ex, "Could not get output port to veneno @ {Ip}:{Port}.", IP, Port);
			throw new VenenoCommandException($"Could not get output port to veneno @ {IP}:{Port}", ex);
		}
	}

	/// <summary>
	/// Writes the full port byte in one command; the reply is just the status.
	/// </summary>
	public void SetOutputPort(int address, byte portValue)
	{
		try
		{
			byte[] response;
			byte[] tx = new byte[8];
			int count = 0;
			tx[count++] = (byte)V32Commands.SetOutputPort;
			tx[count++] = (byte)address;
			tx[count++] = portValue;
			if (SendReceive(tx, count, out response, 500) != 1)
			{
				throw new InvalidOperationException("Could not write output port. More or less than 1 bytes received.");
			}
			if (response[0] != SUCCESS_RESULT)
			{
				throw new InvalidOperationException("Could not write output port. Operation resulted in fail.");
			}
		}
		catch (Exception ex)
		{
			Log.Error(ex, "Could not set output port to veneno @ {Ip}:{Port}.", IP, Port);
			throw new VenenoCommandException($"Could not set output port to veneno @ {IP}:{Port}", ex);
		}
	}

	/// <summary>
	/// Only address and index are sent; the frame carries no target state.
	/// </summary>
	public void SetOutputToggle(int address, int index)
	{
		try
		{
			byte[] response;
			byte[] tx = new byte[8];
			int count = 0;
			tx[count++] = (byte)V32Commands.ToggleOutput;
			tx[count++] = (byte)address;
			tx[count++] = (byte)index;
			if (SendReceive(tx, count, out response, 500) != 1)
			{
				throw new InvalidOperationException("Could not toggle output. More or less than 1 byte received.");
			}
			if (response[0] != SUCCESS_RESULT)
			{
				throw new InvalidOperationException("Could not toggle output. Operation resulted in fail.");
			}
		}
		catch (Exception ex)
		{
			Log.Error(ex, "Could not toggle output to veneno @ {Ip}:{Port}.", IP, Port);
			throw new VenenoCommandException($"Could not toggle output to veneno @ {IP}:{Port}", ex);
		}
	}

	/// <summary>
	/// Unlike the Jupiter controller's 16-bit read, this port read returns a single byte from a
	/// two-byte reply.
	/// </summary>
	public byte GetInputPort(int address)
	{
		byte[] tx = new byte[8];
		int count = 0;
		tx[count++] = (byte)V32Commands.GetInputPort;
		tx[count++] = (byte)address;
		try
		{
			byte[] response;
			if (SendReceive(tx, count, out response, 500) != 2)
			{
				throw new InvalidOperationException("Could not read input port. More or less than 2 bytes received.");
			}
			if (response[0] != SUCCESS_RESULT)
			{
				throw new InvalidOperationException("Could not read input port. Operation resulted in fail.");
			}

			return response[1];
		}
		catch (Exception ex)
		{
			Log.Error(ex, "Could not get input port to veneno @ {Ip}:{Port}.", IP, Port);
			throw new VenenoCommandException($"Could not get input port to veneno @ {IP}:{Port}", ex);
		}
	}

	/// <summary>
	/// Same layout as GetOutputBit with the input command code.
	/// </summary>
	public bool GetInputBit(int address, int index)
	{
		try
		{
			byte[] response;
			byte[] tx = new byte[8];
			int count = 0;
			tx[count++] = (byte)V32Commands.GetInputBit;
			tx[count++] = (byte)address;
			tx[count++] = (byte)index;
			if (SendReceive(tx, count, out response, 500) != 2)
			{
				throw new InvalidOperationException("Could not read input bit. More or less than 2 bytes received.");
			}
			if (response[0] != SUCCESS_RESULT)
			{
				throw new InvalidOperationException("Could not read input bit. Operation resulted in fail.");
			}

			return response[1] != 0;
		}
		catch (Exception ex)
		{
			Log.Error(ex, "Could not get input bit to veneno @ {Ip}:{Port}.", IP, Port);
			throw new VenenoCommandException($"Could not get input bit to veneno @ {IP}:{Port}", ex);
		}
	}

	/// <summary>
	/// Frame: command, optional nest index, fx, start high and low, end high and low, then R, G, B.
	/// That is 9 bytes, or 10 with a nest index, inside the 16-byte buffer.
	/// </summary>
	public void CreateLightingLayer(ChromaFXType fx, int start, int end, Color color, int? nestIndex = default)
	{
		byte[] tx = new byte[16];
		int count = 0;

		// Giving a nestIndex selects the indexed command and adds its byte just after the code.
		V32Commands command = (nestIndex != null) ? V32Commands.CreateLightingLayerIndexed : V32Commands.CreateLightingLayer;

		try
		{
			byte[] response;
			tx[count++] = (byte)command;
			if (nestIndex != null)
			{
				tx[count++] = (byte)nestIndex;
			}
			tx[count++] = (byte)fx;
			// Example: end 511 goes out as 0x01 0xFF; bits above 15 are lost by the byte casts.
			tx[count++] = (byte)(start >> 8);
			tx[count++] = (byte)start;
			tx[count++] = (byte)(end >> 8);
			tx[count++] = (byte)end;
			// Only red, green and blue are sent; the alpha channel is not.
			tx[count++] = color.R;
			tx[count++] = color.G;
			tx[count++] = color.B;

			if (SendReceive(tx, count, out response, 500) != 1)
			{
				throw new InvalidOperationException("Could not create lighting layer. More or less than 1 bytes received.");
			}
			if (response[0] != SUCCESS_RESULT)
			{
				throw new InvalidOperationException("Could not create lighting layer. Operation resulted in fail.");
			}
		}
		catch (Exception ex)
		{
			Log.Error(ex, "Could not create lighting layer to veneno @{Ip}:{Port}.", IP, Port);
			throw new VenenoCommandException($"Could not create lighting layer to veneno @ {IP}:{Port}", ex);
		}
	}

	/// <summary>
	/// One-byte command with a one-byte status reply; the connect and disconnect preset sequences
	/// both start by calling it.
	/// </summary>
	public void DeleteAllLightingLayers()
	{
		byte[] tx = new byte[8];
		int count = 0;
		try
		{
			byte[] response;
			tx[count++] = (byte)V32Commands.DeleteAllLightingLayers;
			if (SendReceive(tx, count, out response, 500) != 1)
			{
				throw new InvalidOperationException("Could not delete all lighting layers. More or less than 1 bytes received.");
			}
			if (response[0] != SUCCESS_RESULT)
			{
				throw new InvalidOperationException("Could not delete all lighting layers. Operation resulted in fail.");
			}
		}
		catch (Exception ex)
		{
			Log.Error(ex, "Could not delete all lighting layers. More or less than 1 bytes received.");
			throw new VenenoCommandException("Could not delete all lighting layers. More or less than 1 bytes received.", ex);
		}
	}

	/// <summary>
	/// The layer index goes out as a single byte, so only 0–255 are distinct.
	/// </summary>
	public void DeleteLightingLayer(int layerIdx)
	{
		byte[] tx = new byte[8];
		int count = 0;
		try
		{
			byte[] response;
			tx[count++] = (byte)V32Commands.DeleteLightingLayerIndexed;
			tx[count++] = (byte)layerIdx;
			if (SendReceive(tx, count, out response, 500) != 1)
			{
				throw new InvalidOperationException("Could not delete lighting layer. More or less than 1 bytes received.");
			}
			if (response[0] != SUCCESS_RESULT)
			{
				throw new InvalidOperationException("Could not delete lighting layer. Operation resulted in fail.");
			}
		}
		catch (Exception ex)
		{
			Log.Error(ex, "Could not delete lighting layer to veneno @{Ip}:{Port}.", IP, Port);
			throw new VenenoCommandException($"Could not delete lighting layer to veneno @ {IP}:{Port}", ex);
		}
	}

	/// <summary>
	/// Looks up the nest's range in PixelConfig.NestRegions and forwards to the range overload. A
	/// null configuration, or an index at or past the region count, throws before any command is
	/// sent.
	/// </summary>
	public void ApplyLightingPreset(ChromaPresetType chromaPreset, int nestIndex, bool clearAllLayers)
	{
		if (PixelConfig == null)
		{
			throw new InvalidOperationException("Devices does not have a configuration.");
		}

		if (nestIndex >= PixelConfig.NestRegions.Count)
		{
			throw new InvalidOperationException($"No region specified by nest with index {nestIndex}.");
		}

		ChromaRegion region = PixelConfig.NestRegions[nestIndex];
		int start = region.Start;
		int end = region.End;
		ApplyLightingPreset(chromaPreset, start, end, clearAllLayers);
	}

	/// <summary>
	/// With clearAllLayers, the delete goes out before the preset is looked up, so a missing preset
	/// still leaves the device cleared.
	/// </summary>
	public void ApplyLightingPreset(ChromaPresetType chromaPreset, int start, int end, bool clearAllLayers)
	{
		if (clearAllLayers)
		{
			DeleteAllLightingLayers();
		}

		// The first preset whose Type matches wins. A null PixelConfig or no match throws
		// InvalidOperationException, which is not wrapped in VenenoCommandException.
		var preset = PixelConfig?.Presets.FirstOrDefault(p => p.Type == chromaPreset)
			?? throw new InvalidOperationException($"No {chromaPreset} preset in the configuration.");
		var fx = preset.Fx;
		var color = ColorUtilities.StringToColor(preset.ColorStr);
		// Called without nestIndex, so the plain create command goes out.
		CreateLightingLayer(fx, start, end, color);
	}
}
