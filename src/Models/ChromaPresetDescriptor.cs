/*
 * Holds one chroma preset (effect, preset type and color), keeping the color both as a bindable
 * Color for editing and as a string written to JSON under argb. Every constructor ends by
 * rebuilding the string from Color, and after deserialization UpdateEditableData must be called to
 * parse the string back into Color.
 */
using GALMEZA.MVVM;
using Newtonsoft.Json;
using System.Drawing;

namespace GALMEZA.Hardware.Models
{
    public class ChromaPresetDescriptor : BindableBase
    {
        private ChromaFXType _fx;
        private ChromaPresetType _type;
        private Color _color;
        public ChromaFXType Fx { get => _fx; set => SetProperty(ref _fx, value); }
        public ChromaPresetType Type { get => _type; set => SetProperty(ref _type, value); }
        [JsonProperty(PropertyName = "argb")]
        public string ColorStr { get; set; }
        [JsonIgnore]
        public Color Color { get => _color; set => SetProperty(ref _color, value); }

        /// <summary>
        /// Copies Color rather than ColorStr, so the string is rebuilt from the source's Color and
        /// a source whose ColorStr was changed without UpdateEditableData yields its older color.
        /// </summary>
        public ChromaPresetDescriptor(ChromaPresetDescriptor basedOn) {
            this.Fx = basedOn.Fx;
            this.Type = basedOn.Type;
            this.Color = basedOn.Color;
            this.UpdateSerializableData();
        }

        public ChromaPresetDescriptor() {
            Color = default;
            Fx = ChromaFXType.Static;
            Type = ChromaPresetType.Default;
            UpdateSerializableData();
        }
        public ChromaPresetDescriptor(ChromaPresetType type, Color color, ChromaFXType fx) {
            Fx = fx;
            Type = type;
            Color = color;
            UpdateSerializableData();
        }
        public void UpdateEditableData() {
            Color = Utilities.ColorUtilities.StringToColor(ColorStr);
        }
        public void UpdateSerializableData() {
            ColorStr = Utilities.ColorUtilities.ColorToString(Color, true, true);
        }
    }
}
