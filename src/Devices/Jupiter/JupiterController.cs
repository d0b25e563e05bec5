/*
 * Drives a Jupiter device over the inherited Ethernet link. Each operation packs a command code
 * and one-byte arguments into a buffer, exchanges it through SendReceive, and requires a reply of
 * the expected length whose first byte is SUCCESS_RESULT. I/O reads and writes carry an
 * IODeviceType byte after the command code. Lighting calls turn presets from PixelConfig into
 * layers over start–end ranges. Connect pushes the stored gamma setting, clears all layers and
 * lays the Idle preset on each nest region in turn; Disconnect clears layers and lays the Default
 * preset while the link is still up. Command failures are logged and rethrown as
 * JupiterCommandException, with the cause kept inside.
 */
using System;
using System.Drawing;
using System.Linq;
using GALMEZA.CommonModels;
using GALMEZA.CommonModels.Enums;
using GALMEZA.Extensions;
using GALMEZA.Hardware.Devices.VenenoPro;
using GALMEZA.Hardware.Models;
using GALMEZA.Utilities;
using Serilog;

namespace GALMEZA.Hardware.Devices.Jupiter;

public class JupiterController : VenenoEthernetDeviceBase
{
	public override string DeviceBaseName => "Jupiter";

	public override int MemoryLength => 256;
	public override int MemoryArrayLength => 32;

	/// <summary>
	/// Status byte the device puts first in a reply when a command succeeded; every command here
	/// rejects any other first byte.
	/// </summary>
	public const byte SUCCESS_RESULT = 0x01;
	public override HardwareDeviceType DeviceType => HardwareDeviceType.Jupiter;

	/// <summary>
	/// Gamma setting remembered on the controller. Connect pushes it to the device, so setting it
	/// with SetGammaCorrectionConfig before connecting makes it take effect on connection.
	/// </summary>
	public bool GammaCorrectionConfig { get; private set; }
	/// <summary>
	/// Region and preset configuration used by the lighting methods. It stays null until
	/// SetChromaConfig runs or a connect or disconnect sequence fills in the default.
	/// </summary>
	public ChromaConfigDescriptor? PixelConfig { get; set; }

	public JupiterController(string devIp, string? pcIP = null, int v32Port = 9865, int pcPort = 10000)
		: base(devIp, pcIP, v32Port, pcPort)
	{
	}

	public JupiterController()
	{
	}

	/// <summary>
	/// Passing null installs ChromaConfigDescriptor.Default() rather than clearing the
	/// configuration, so PixelConfig is non-null afterwards.
	/// </summary>
	public void SetChromaConfig(ChromaConfigDescriptor? config = null)
	{
		PixelConfig = config ?? ChromaConfigDescriptor.Default();
	}

	/// <summary>
	/// Stores the value before sending it, so GammaCorrectionConfig keeps the requested state even
	/// when the device command throws, and a later Connect sends it again.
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
	/// base.Connect runs first, and nothing is sent when it leaves the device unconnected.
	/// </summary>
	public override void Connect(bool blocking = false, int connectionTimeout = -1)
	{
		base.Connect(blocking, connectionTimeout);

		if (!IsConnected)
			return;

		// A failed gamma push is only logged, so the lighting preset below is still applied after
		// it.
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
	/// Clears old layers and then lays the Idle preset on each nest region; a failed clear is
	/// logged and the presets are still sent. Unlike the Veneno controller's connect path, a null
	/// configuration is replaced by the default here instead of ending the sequence.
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
			PixelConfig = ChromaConfigDescriptor.Default();
		}

		if (PixelConfig.NestRegions == null || !PixelConfig.NestRegions.Any())
		{
			Log.Warning("No nest regions to apply after connection.");
			return;
		}

		// One try wraps the whole loop, so the first region that fails stops the remaining regions
		// from getting the Idle preset.
		try
		{
			foreach (var nest in PixelConfig.NestRegions)
			{
				// Passing false lets each region add its layer without wiping the layers already
				// laid for earlier regions.
				ApplyLightingPreset(ChromaPresetType.Idle, nest.Start, nest.End, false);
			}
		}
		catch (Exception ex)
		{
			Log.Error(ex, "Could not apply idle preset during initialization.");
		}
	}

	/// <summary>
	/// Layers are restored before base.Disconnect because the commands need the link still open.
	/// </summary>
	public override void Disconnect()
	{
		ApplyDisconnectedSpectrumLayerPreset();
		base.Disconnect();
	}

	private void ApplyDisconnectedSpectrumLayerPreset()
	{
		// When the link is already down, no command is attempted.
		if (!IsConnected)
		{
			Log.Warning("Jupiter disconnected, no need to restore lighting default preset.");
			return;
		}

		// Deletion sits inside the same try as the loop, so a failed clear skips every Default
		// preset. All errors are logged and never stop the disconnect.
		try
		{
			DeleteAllLightingLayers();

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
	/// The frame is two bytes: the command code, then 1 or 0. The device must answer with exactly
	/// one byte equal to SUCCESS_RESULT.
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
				throw new InvalidOperationException("Could not set gamma correction. More or less than 1 byte received");
			}
			if (response[0] != SUCCESS_RESULT)
			{
				throw new InvalidOperationException("Could not set gamma correction. Operation resulted in fail");
			}
		}
		catch (Exception ex)
		{
			// Any failure, including the length and status checks above and whatever SendReceive
			// throws, is logged and rethrown wrapped, with the cause as the inner exception.
			Log.Error(ex, "Could not set gamma correction to Jupiter @ {Ip}:{Port}.", IP, Port);
			throw new JupiterCommandException($"Could not st gamma correction to jupiter @ {IP}:{Port}", ex);
		}
	}

	/// <summary>
	/// Reply is two bytes: status 1, then the bit, where any nonzero value reads as true.
	/// </summary>
	public bool GetOutputBit(int address, IODeviceType type, int index)
	{
		// The request is the command, IODeviceType, address and bit index. Each is cast to one
		// byte, so values above 255 keep only their low 8 bits.
		try
		{
			byte[] response;
			byte[] tx = new byte[8];
			int count = 0;
			tx[count++] = (byte)V32Commands.GetOutputBit;
			tx[count++] = (byte)type;
			tx[count++] = (byte)address;
			tx[count++] = (byte)index;
			if (SendReceive(tx, count, out response, 500) != 2)
			{
				throw new InvalidOperationException("Could not read output bit. More or less than 2 bytes received.");
			}
			if (response[0] != SUCCESS_RESULT)
			{
				throw new InvalidOperationException("Could not write output bit. Operation resulted in fail.");
			}

			return response[1] != 0;
		}
		catch (Exception ex)
		{
			Log.Error(ex, "Could not set output bit to Jupiter @ {Ip}:{Port}.", IP, Port);
			throw new JupiterCommandException($"Could not set output bit to Jupiter @ {IP}:{Port}", ex);
		}
	}

	/// <summary>
	/// Five-byte frame: command, IODeviceType, address, index, then 1 or 0 for the state. The
	/// buffer is sized exactly to it.
	/// </summary>
	public void SetOutputBit(int address, IODeviceType type, int index, bool state)
	{
		try
		{
			byte[] response;
			byte[] tx = new byte[5];
			int count = 0;
			tx[count++] = (byte)V32Commands.SetOutputBit;
			tx[count++] = (byte)type;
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
			throw new JupiterCommandException($"Could not set output bit to veneno @ {IP}:{Port}", ex);
		}
	}

	/// <summary>
	/// The reply must be two bytes, status then the whole port byte, which is returned as is.
	/// Parameter order here is (type, address), unlike the bit methods' (address, type).
	/// </summary>
	public byte GetOutputPort(IODeviceType type, int address)
	{
		try
		{
			byte[] response;
			byte[] tx = new byte[8];
			int count = 0;
			tx[count++] = (byte)V32Commands.GetOutputPort;
			tx[count++] = (byte)type;
			tx[count++] = (byte)address;
			if (SendReceive(tx, count, out response, 500) != 2)
			{
				throw new InvalidOperationException("Could not read output port. More or less than 2 bytes received.");
			}
			if (response[0] != SUCCESS_RESULT)
			{
				throw new InvalidOperationException("unable to read port from device, failure has been reported");
			}

			return response[1];
		}
		catch (Exception ex)
		{
			Log.Error(ex, "Could not get output port to Jupiter @ {Ip}:{Port}.", IP, Port);
			throw new JupiterCommandException($"Could not get output port to Jupiter @ {IP}:{Port}", ex);
		}
	}

	/// <summary>
	/// Sends the whole port byte in one command; the reply is a single status byte.
	/// </summary>
	public void SetOutputPort(int address, IODeviceType type, byte portValue)
	{
		try
		{
			byte[] response;
			byte[] tx = new byte[8];
			int count = 0;
			tx[count++] = (byte)V32Commands.SetOutputPort;
			tx[count++] = (byte)type;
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
			Log.Error(ex, "Could not set output port to Jupiter @ {Ip}:{Port}.", IP, Port);
			throw new JupiterCommandException($"Could not set output port to Jupiter @ {IP}:{Port}", ex);
		}
	}

	/// <summary>
	/// No target state is sent, only type, address and index.
	/// </summary>
	public void SetOutputToggle(int address, IODeviceType type, int index)
	{
		try
		{
			byte[] response;
			byte[] tx = new byte[8];
			int count = 0;
			tx[count++] = (byte)V32Commands.ToggleOutput;
			tx[count++] = (byte)type;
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
			throw new JupiterCommandException($"Could not toggle output to veneno @ {IP}:{Port}", ex);
		}
	}

	/// <summary>
	/// Expects three reply bytes: status, then a 16-bit value sent high byte first.
	/// </summary>
	public int GetInputPort(IODeviceType type, int address)
	{
		byte[] tx = new byte[8];
		int count = 0;
		tx[count++] = (byte)V32Commands.GetInputPort;
		tx[count++] = (byte)type;
		tx[count++] = (byte)address;
		try
		{
			byte[] response;
			if (SendReceive(tx, count, out response, 500) != 3)
			{
				throw new InvalidOperationException("Could not read input port. More or less than 2 bytes received.");
			}
			if (response[0] != SUCCESS_RESULT)
			{
				throw new InvalidOperationException("Could not read input port. Operation resulted in fail.");
			}

			// Example: reply 01 12 34 gives (0x12 << 8) | 0x34 = 0x1234 = 4660.
			return (response[1] << 8) | response[2];
		}
		catch (Exception ex)
		{
			Log.Error(ex, "Could not get input port to Jupiter @ {Ip}:{Port}.", IP, Port);
			throw new JupiterCommandException($"Could not get input port to Jupiter @ {IP}:{Port}", ex);
		}
	}

	/// <summary>
	/// Same frame layout as GetOutputBit with the input command code; any nonzero second reply byte
	/// reads as true.
	/// </summary>
	public bool GetInputBit(int address, IODeviceType type, int index)
	{
		try
		{
			byte[] response;
			byte[] tx = new byte[8];
			int count = 0;
			tx[count++] = (byte)V32Commands.GetInputBit;
			tx[count++] = (byte)type;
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
			Log.Error(ex, "Could not get input bit to Jupiter @ {Ip}:{Port}.", IP, Port);
			throw new JupiterCommandException($"Could not get input bit to Jupiter @ {IP}:{Port}", ex);
		}
	}

	/// <summary>
	/// Frame: command, optional nest index, fx, start and end as 16-bit high-byte-first values,
	/// then R, G, B. That is 9 bytes, or 10 with a nest index, inside the 16-byte buffer.
	/// </summary>
	public void CreateLightingLayer(ChromaFXType fx, int start, int end, Color color, int? nestIndex = default)
	{
		byte[] tx = new byte[16];
		int count = 0;
		// A non-null nestIndex switches to the indexed command code and inserts its byte right
		// after it. ApplyLightingPreset, the only caller in this class, never passes one.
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
			// Example: start 300 gives 0x01 then 0x2C (300 − 256 = 44). Only bits 0–15 are kept,
			// so 65536 would go out as 0x00 0x00.
			tx[count++] = (byte)(start >> 8);
			tx[count++] = (byte)start;
			tx[count++] = (byte)(end >> 8);
			tx[count++] = (byte)end;
			// Only red, green and blue are sent; the alpha channel of color is dropped.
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
			Log.Error(ex, "Could not create lighting layer to Jupiter @{Ip}:{Port}.", IP, Port);
			throw new JupiterCommandException($"Could not create lighting layer to Jupiter @ {IP}:{Port}", ex);
		}
	}

	/// <summary>
	/// Single-byte command with a one-byte status reply; the connect and disconnect sequences both
	/// call it before laying presets.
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
			Log.Error(ex, "Could not delete all lighting layers to Jupiter @{Ip}:{Port}. More or less than 1 bytes received.", IP, Port);
			throw new JupiterCommandException($"Could not delete all lighting layers to Jupiter @ {IP}:{Port}. More or less than 1 bytes received.", ex);
		}
	}

	/// <summary>
	/// The layer index goes out as one byte after the indexed-delete command.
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
			throw new JupiterCommandException($"Could not delete lighting layer to veneno @ {IP}:{Port}", ex);
		}
	}

	/// <summary>
	/// Resolves a nest index to its start and end through PixelConfig.NestRegions and hands them to
	/// the range overload. Throws when no configuration is set or the index is not below the region
	/// count.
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
	/// The optional clear runs before the preset lookup, so layers are deleted even if the lookup
	/// then throws.
	/// </summary>
	public void ApplyLightingPreset(ChromaPresetType chromaPreset, int start, int end, bool clearAllLayers)
	{
		if (clearAllLayers)
		{
			DeleteAllLightingLayers();
		}

		// Takes the first preset of the requested type. A null PixelConfig or no matching preset
		// throws InvalidOperationException, which is not wrapped in JupiterCommandException.
		var preset = PixelConfig?.Presets.FirstOrDefault(p => p.Type == chromaPreset)
			?? throw new InvalidOperationException($"No {chromaPreset} preset in the configuration.");
		var fx = preset.Fx;
		// The color comes from the preset's text through ColorUtilities.StringToColor.
		var color = ColorUtilities.StringToColor(preset.ColorStr);
		// No nestIndex is passed, so the plain create command is used.
		CreateLightingLayer(fx, start, end, color);
	}
}
