/*
 * Plain holder for one chroma layer's settings (index, enabled flag, effect, period, two colors,
 * pixel count), with no logic of its own.
 */
using System.Drawing;

namespace GALMEZA.Hardware.Models
{
    public class ChromaLayerData
    {
        public int Index { get; set; }
        public bool Enabled { get; set; }
        public ChromaFXType Fx { get; set; }
        public int Period { get; set; }
        public Color Foreground { get; set; }
        public Color Background { get; set; }
        public int TotalPixels { get; set; }
    }
}
