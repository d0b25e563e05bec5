using GALMEZA.CommonModels.Interfaces;
using GALMEZA.MVVM;
using Newtonsoft.Json;
using System.Collections.ObjectModel;
using System.Drawing;

namespace GALMEZA.Hardware.Models {
  /// <summary>
  /// Represents the data structure we use to create a perside JSON chroma config file.
  /// </summary>
  public class ChromaConfigDescriptor : BindableBase, IEditableSettingDescriptor, ICloneable {
    /// <summary>
    /// Regions exist in two forms. RawRegions is the serialized JSON shape, and NestRegions is the
    /// editable form. The Update* methods must be called to keep them in sync.
    /// </summary>
    private ObservableCollection<ChromaRegion> _regions;
    private ObservableCollection<ChromaPresetDescriptor> _presets;
    /// <summary>
    /// Each raw region must be exactly a [start, end] pair.
    /// </summary>
    private const int _expectedNumElementsPerRegion = 2;

    /// <summary>
    /// Convenience property that returns the total number of LEDs on all regions.
    /// </summary>
    [JsonIgnore]
    public int LedCount { get { return NestRegions?.Sum(r => r.Length) ?? 0; } }

    /// <summary>
    /// Representation of JSON Regions element.
    /// </summary>
    [JsonProperty(PropertyName = "Regions")]
    public List<List<int>> RawRegions { get; set; }

    /// <summary>
    /// Representation of <see cref="RawRegions"/> into a more managable collection of <see cref="ChromaRegion"/> objects.
    /// </summary>
    [JsonIgnore]
    public ObservableCollection<ChromaRegion> NestRegions {
      get => _regions;
      set => SetProperty(ref _regions, value);
    }

    /// <summary>
    /// Representation of JSON presets.
    /// </summary>
    public ObservableCollection<ChromaPresetDescriptor> Presets {
      get => _presets;
      set => SetProperty(ref _presets, value);
    }

    public ChromaConfigDescriptor() { }
    public ChromaConfigDescriptor(IEnumerable<ChromaRegion> chromaRegions,
      IEnumerable<ChromaPresetDescriptor> presets) {

      Presets = new ObservableCollection<ChromaPresetDescriptor>(presets);
      NestRegions = new ObservableCollection<ChromaRegion>(chromaRegions);
    }

    /// <summary>
    /// Deep-copies presets and regions. Throws if basedOn.Presets is null; null NestRegions, as in
    /// <see cref="Default"/>, give an empty list. RawRegions is not copied.
    /// </summary>
    public ChromaConfigDescriptor(ChromaConfigDescriptor basedOn) {
      Presets = new ObservableCollection<ChromaPresetDescriptor>(
        basedOn.Presets.Select(preset => new ChromaPresetDescriptor(preset)));
      NestRegions = new ObservableCollection<ChromaRegion>(
        basedOn.NestRegions?.Select(region => new ChromaRegion(region)) ?? []);
    }

    public object Clone() {
      return new ChromaConfigDescriptor(this);
    }

    /// <summary>
    /// Gets the default color out of the settings group.
    /// </summary>
    /// <returns></returns>
    public Color GetDefaultColor() {
      // Without a Default preset the color string is null, which gives an empty color.
      return Utilities.ColorUtilities.StringToColor(
        Presets.FirstOrDefault(p => p.Type == ChromaPresetType.Default)?.ColorStr
        );
    }

    /// <summary>
    /// Default Constructor for <see cref="ChromaConfigDescriptor"/>.
    /// </summary>
    /// <returns></returns>
    public static ChromaConfigDescriptor Default() {
      // Contains one Default preset only. Regions are left null.
      return new ChromaConfigDescriptor() {
        Presets = new ObservableCollection<ChromaPresetDescriptor>() {
        new ChromaPresetDescriptor(ChromaPresetType.Default, default(Color), ChromaFXType.Breathe)
       }
      };
    }

    /// <summary>
    /// Call this method in order to update the regions array.
    /// </summary>
    public void UpdateEditableData() {
      // Call after deserialization. Regions are rebuilt first, then each preset's Color is parsed
      // from ColorStr. A null Presets throws.
      UpdateEditableRegionList();
      foreach (var preset in Presets) {
        preset.UpdateEditableData();
      }
    }

    /// <summary>
    /// Takes the JSON <see cref="RawRegions"/> and populates <see cref="NestRegions"/>
    /// </summary>
    private void UpdateEditableRegionList() {
      if (NestRegions == null) {
        NestRegions = new ObservableCollection<ChromaRegion>();
      }
      // Existing entries are discarded. Null RawRegions leaves an empty list rather than null.
      NestRegions.Clear();
      if (RawRegions == null) {
        return;
      }
      for (int i = 0; i < RawRegions.Count; ++i) {
        var rawRegion = RawRegions[i];
        // Throws on the first malformed pair, leaving NestRegions partly filled.
        if (rawRegion.Count != _expectedNumElementsPerRegion) {
          throw new InvalidOperationException($"Read chroma region has more or less numbers ìn array than expected. Expected: {_expectedNumElementsPerRegion}. Actual: {rawRegion.Count}.");
        }
        NestRegions.Add(new ChromaRegion(rawRegion[0], rawRegion[1]));
      }
    }
    /// <summary>
    /// Call this method in order to update the regions array.
    /// </summary>
    public void UpdateSerializableData() {
      // Call before serialization. This is the reverse direction of UpdateEditableData.
      UpdateSerializableRegionList();
      foreach (var preset in Presets) {
        preset.UpdateSerializableData();
      }
    }

    /// <summary>
    /// Takes the JSON <see cref="NestRegions"/> and populates <see cref="RawRegions"/>
    /// </summary>
    private void UpdateSerializableRegionList() {
      if (RawRegions == null) {
        RawRegions = new List<List<int>>();
      }
      // Clears and repopulates in place, so any existing RawRegions list reference is reused.
      RawRegions.Clear();
      if (NestRegions == null) {
        return;
      }
      for (int i = 0; i < NestRegions.Count; ++i) {
        RawRegions.Add(new List<int>(){
          NestRegions[i].Start,  NestRegions[i].End
        });
      }
    }
  }
}
