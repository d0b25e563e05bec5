/*
 * Declares the lighting contract: gamma and pixel configuration state, connection control,
 * creating and deleting layers directly, and applying presets.
 */
using GALMEZA.Hardware.Models;
using System.Drawing;

namespace GALMEZA.Hardware.Models.V32
{
    public interface IVenenoLightControl
    {
        bool GammaCorrectionConfig { get; }
        ChromaConfigDescriptor PixelConfig { get; set; }

        void Connect(bool blocking = false, int connectionTimeout = -1);
        void Disconnect();

        void SetChromaConfig(ChromaConfigDescriptor? config = null);
        void SetGammaCorrectionState(bool state);
        void SetGammaCorrectionConfig(bool gammaCorrectionConfig);
        void CreateLightingLayer(ChromaFXType fx, int start, int end, Color color, int? nestIndex = null);
        void DeleteAllLightingLayers();
        void DeleteLightingLayer(int layerIdx);
        /// <summary>
        /// The two ApplyLightingPreset overloads differ only in whether the pixel range comes from
        /// a nest region or is given directly.
        /// </summary>
        void ApplyLightingPreset(ChromaPresetType chromaPreset, int nestIndex, bool clearAllLayers);
        void ApplyLightingPreset(ChromaPresetType chromaPreset, int start, int end, bool clearAllLayers);
    }
}
