/*
 * Drives the lighting of a networked controller by sending short command frames through the base
 * class's SendReceive and checking a one-byte status reply. Connect first runs the base
 * connection, then pushes the stored gamma correction flag, clears all layers and draws the Idle
 * preset on the nest regions of PixelConfig. Disconnect clears the layers and draws the Default
 * preset before the base disconnects. A preset is looked up by type in PixelConfig, turned into an
 * effect and a color, and sent as a new layer over a pixel range.
 */
using System.Drawing;
using System.Text.Json;
using GALMEZA.CommonModels;
using GALMEZA.CommonModels.Enums;
using GALMEZA.CommonModels.Stations;
using GALMEZA.Comm.Net;
using GALMEZA.Extensions;
using GALMEZA.Hardware.Devices.Jupiter;
using GALMEZA.Hardware.Devices.Veneno_Eth.IO;
using GALMEZA.Hardware.Interfaces;
using GALMEZA.Hardware.Models;
using GALMEZA.Hardware.Models.V32;
using JupiterCommandException = GALMEZA.Hardware.Devices.Jupiter.JupiterCommandException;
using GALMEZA.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using System.Collections.Concurrent;

namespace GALMEZA.Hardware.Devices.Veneno_Eth
{
    public class VenenoEthernetDevice : VenenoEthernetDeviceBase, IStateMachineController, IVenenoIOCmds, IVenenoLightControl
    {
        /// <summary>
        /// Connect sends this flag to the device. It stays false until SetGammaCorrectionConfig or
        /// SetGammaCorrectionState changes it.
        /// </summary>
        public bool GammaCorrectionConfig { get; private set; }
        /// <summary>
        /// Holds the nest regions and presets that every preset method reads. It may be null until
        /// SetChromaConfig runs or a successful Connect fills in the default.
        /// </summary>
        public ChromaConfigDescriptor PixelConfig { get; set; }

        public VenenoEthernetDevice(string devIp, string pcIP = null, int v32Port = 9865, int pcPort = 10000) : base(devIp, pcIP, v32Port, pcPort)
        {
            
        }

        public VenenoEthernetDevice() : base() { }

        /// <summary>
        /// Sends two bytes, the opcode followed by 0x01 for on or 0x00 for off. Anything other than
        /// a single reply byte equal to 1 counts as failure, and every error is logged and rethrown
        /// as JupiterCommandException.
        /// </summary>
        private void SetGammaCorrectionCommand(bool state)
        {
            try
            {
                byte[] bytes = new byte[8];
                int dataSize = 0;

                //command
                bytes[dataSize++] = (byte)V32Commands.SetGammaCorrectionState;

                bytes[dataSize++] = (byte)(state ? 0x01 : 0x00);

                if (SendReceive(bytes, dataSize, out var response, 500) != 1)
                    throw new InvalidOperationException("Could not set gamma correction. More or less than 1 byte received");

                // Check if the command was successful
                if (response[0] != 1)
                    throw new InvalidOperationException("Could not set gamma correction. Operation resulted in fail");
            }
            catch (Exception e)
            {
                Log.Error(e, "Could not set gamma correction to Jupiter @ {Ip}:{Port}.", IP, Port);
                throw new JupiterCommandException($"Could not st gamma correction to jupiter @ {IP}:{Port}", e);
            }
        }

        /// <summary>
        /// Sets the station's pixel configuration, or the default one when none is given
        /// </summary>
        public void SetChromaConfig(ChromaConfigDescriptor? config = null)
        {
            // Passing null, or leaving out the argument, replaces any current configuration with
            // the default descriptor rather than keeping it.
            PixelConfig = config ?? ChromaConfigDescriptor.Default();
        }

        /// <summary>
        /// Disconnect runs this before the link is closed, so the device is left showing the
        /// Default preset on its nest regions.
        /// </summary>
        private void ApplyDisconnectedSpectrumLayerPreset()
        {
            // Nothing can be sent once the link is down, so the preset step is skipped.
            if (!IsConnected)
            {
                Log.Warning("Jupiter disconnected, no need to restore lighting default preset.");
                return;
            }

            // A failure here, or in a region, is logged and not rethrown, so disconnection
            // continues. A failing region stops the loop.
            try
            {
                // Layers are cleared first so the default preset is not drawn over existing layers.
                DeleteAllLightingLayers();

                // With no regions, the layers stay deleted and no preset is drawn.
                if (PixelConfig.NestRegions == null || !PixelConfig.NestRegions.Any())
                {
                    Log.Warning("No nest regions to apply before disconnection.");
                    return;
                }

                foreach (ChromaRegion region in PixelConfig.NestRegions)
                {
                    // Passing false avoids clearing the layers again for each region, which would
                    // erase the layers already drawn for earlier regions.
                    ApplyLightingPreset(
                        ChromaPresetType.Default,
                        region.Start,
                        region.End,
                        false
                    );
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "Could not apply idle preset during disconnection.");
            }
        }

        /// <summary>
        /// Runs after a successful connection. It clears whatever layers the device holds and then
        /// draws the Idle preset on each nest region.
        /// </summary>
        private void ApplyConnectedSpectrumLayerPreset()
        {
            // A failure here is only logged, so Connect still applies the idle presets.
            try
            {
                DeleteAllLightingLayers();
            }
            catch (Exception e)
            {
                Log.Error(e, "Could not delete lighting layers during initialization.");
            }

            // Apply default preset in initialization
            PixelConfig ??= ChromaConfigDescriptor.Default();

            if (PixelConfig.NestRegions == null || !PixelConfig.NestRegions.Any())
            {
                Log.Warning("No nest regions to apply after connection.");
                return;
            }

            try
            {
                // A failing region ends the loop, and the regions after it get no Idle layer.
                foreach (ChromaRegion region in PixelConfig.NestRegions)
                {
                    ApplyLightingPreset(
                        ChromaPresetType.Idle,
                        region.Start,
                        region.End,
                        false
                    );
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "Could not apply idle preset during initialization.");
            }
        }

        /// <summary>
        /// Each setup step after the base connection catches its own failure, so the device stays
        /// connected even if gamma or lighting setup fails. Gamma is always set before the
        /// lighting.
        /// </summary>
        public override void Connect(bool blocking = false, int connectionTimeout = -1)
        {
            base.Connect(blocking, connectionTimeout);

            // If the base did not connect, device setup is skipped.
            if (!IsConnected)
                return;

            // Configure gamma correction during initialization
            try
            {
                // Resends the stored flag so that a device which reconnects gets the same gamma
                // setting as before.
                SetGammaCorrectionState(GammaCorrectionConfig);
            }
            catch (Exception e)
            {
                Log.Error(e, "Could not set gamma correction state during initialization.");
            }

            // Apply connected Spectrum Layer preset
            ApplyConnectedSpectrumLayerPreset();
        }

        /// <summary>
        /// The preset has to be drawn before base.Disconnect closes the link, because the commands
        /// need an open connection.
        /// </summary>
        public override void Disconnect()
        {
            ApplyDisconnectedSpectrumLayerPreset();
            base.Disconnect();
        }

        /// <summary>
        /// The frame is the opcode, an optional nest byte, the effect byte, start and end as two
        /// big-endian bytes each, then R, G and B. That is 9 bytes without a nest and 10 with one.
        /// For start 300 the two bytes are 0x01 and 0x2C. Only the low 16 bits of start and end and
        /// the low 8 bits of nestIndex are sent, and the color's alpha is ignored.
        /// </summary>
        public void CreateLightingLayer(ChromaFXType fx, int start, int end, Color color, int? nestIndex = null)
        {
            byte[] bytes = new byte[16];
            int dataSize = 0;

            // Giving a nest index switches to the opcode variant that carries that index.
            V32Commands command = nestIndex == null
                ? V32Commands.CreateLightLayerWithArgs
                : V32Commands.CreateLightLayerInNestWithArgs;

            try
            {
                // command
                bytes[dataSize++] = (byte)command;

                if (nestIndex != null)
                    bytes[dataSize++] = (byte)nestIndex;

                // 1 byte FX ID
                bytes[dataSize++] = (byte)fx;

                // 2 byte start
                bytes[dataSize++] = (byte)(start >> 8);
                bytes[dataSize++] = (byte)start;

                // 2 byte end
                bytes[dataSize++] = (byte)(end >> 8);
                bytes[dataSize++] = (byte)end;

                // 3 bytes color
                bytes[dataSize++] = color.R;
                bytes[dataSize++] = color.G;
                bytes[dataSize++] = color.B;

                if (SendReceive(bytes, dataSize, out var response, 500) != 1)
                    throw new InvalidOperationException("Could not create lighting layer. More or less than 1 bytes received.");

                // Check if the command was successful
                if (response[0] != 1)
                    throw new InvalidOperationException("Could not create lighting layer. Operation resulted in fail.");
            }
            catch (Exception e)
            {
                Log.Error(e, "Could not create lighting layer to Jupiter @{Ip}:{Port}.", IP, Port);
                throw new JupiterCommandException($"Could not create lighting layer to Jupiter @ {IP}:{Port}", e);
            }
        }

        /// <summary>
        /// The frame is a single byte holding only the opcode, and the same rule of one reply byte
        /// equal to 1 applies.
        /// </summary>
        public void DeleteAllLightingLayers()
        {
            byte[] bytes = new byte[8];
            int dataSize = 0;

            try
            {
                // command
                bytes[dataSize++] = (byte)V32Commands.DeleteAllLightLayers;

                if (SendReceive(bytes, dataSize, out var response, 500) != 1)
                    throw new InvalidOperationException("Could not delete all lighting layers. More or less than 1 bytes received.");

                // Check if the command was successful
                if (response[0] != 1)
                    throw new InvalidOperationException("Could not delete all lighting layers. Operation resulted in fail.");
            }
            catch (Exception e)
            {
                Log.Error(e, "Could not delete all lighting layers to Jupiter @{Ip}:{Port}. More or less than 1 bytes received.", IP, Port);
                throw new JupiterCommandException($"Could not delete all lighting layers to Jupiter @ {IP}:{Port}. More or less than 1 bytes received.", e);
            }
        }

        /// <summary>
        /// The layer index is sent as one byte, so only 0 to 255 are distinct; for example, 256
        /// wraps to 0.
        /// </summary>
        public void DeleteLightingLayer(int layerIdx)
        {
            byte[] bytes = new byte[8];
            int dataSize = 0;

            try
            {
                // command
                bytes[dataSize++] = (byte)V32Commands.DeleteLightLayerWithArgs;

                bytes[dataSize++] = (byte)layerIdx;

                if (SendReceive(bytes, dataSize, out var response, 500) != 1)
                    throw new InvalidOperationException("Could not delete lighting layer. More or less than 1 bytes received.");

                // Check if the command was successful
                if (response[0] != 1)
                    throw new InvalidOperationException("Could not delete lighting layer. Operation resulted in fail.");
            }
            catch (Exception e)
            {
                Log.Error(e, "Could not delete lighting layer to veneno @{Ip}:{Port}.", IP, Port);
                throw new JupiterCommandException($"Could not delete lighting layer to veneno @ {IP}:{Port}", e);
            }
        }

        /// <summary>
        /// Only stores the flag. Nothing is sent until SetGammaCorrectionState or the next Connect.
        /// </summary>
        public void SetGammaCorrectionConfig(bool gammaCorrectionConfig)
        {
            GammaCorrectionConfig = gammaCorrectionConfig;
        }

        /// <summary>
        /// The flag is stored before the command is sent, so it is updated even when sending
        /// throws, and the next Connect sends it again.
        /// </summary>
        public void SetGammaCorrectionState(bool state)
        {
            SetGammaCorrectionConfig(state);
            SetGammaCorrectionCommand(state);
        }

        /// <summary>
        /// Maps a nest index to its region's start and end and hands them to the range overload.
        /// For example, nestIndex 1 with regions 0–59 and 60–119 uses start 60 and end 119.
        /// </summary>
        public void ApplyLightingPreset(ChromaPresetType chromaPreset, int nestIndex, bool clearAllLayers)
        {
            if (PixelConfig is null)
                throw new InvalidOperationException("Devices does not have a configuration.");

            // An index at or beyond the region count is rejected before the list is read.
            if (nestIndex >= PixelConfig.NestRegions.Count)
                throw new InvalidOperationException($"No region specified by nest with index {nestIndex}.");

            ChromaRegion nestRegion = PixelConfig.NestRegions[nestIndex];
            int start = nestRegion.Start;
            int end = nestRegion.End;

            ApplyLightingPreset(chromaPreset, start, end, clearAllLayers);
        }

        /// <summary>
        /// Clearing happens before the preset lookup, so with clearAllLayers true a missing preset
        /// still leaves the device with no layers. The first preset whose Type matches is used, and
        /// a null PixelConfig or no match throws InvalidOperationException. The layer is always
        /// created without a nest index.
        /// </summary>
        public void ApplyLightingPreset(ChromaPresetType chromaPreset, int start, int end, bool clearAllLayers)
        {
            if (clearAllLayers)
                DeleteAllLightingLayers();

            var preset = PixelConfig?.Presets.FirstOrDefault(p => p.Type == chromaPreset)
                ?? throw new InvalidOperationException($"No {chromaPreset} preset in the configuration.");
            ChromaFXType fx = preset.Fx;
            Color color = ColorUtilities.StringToColor(preset.ColorStr);

            CreateLightingLayer(fx, start, end, color);
        }
    }
}
