using System.Drawing;
using GALMEZA.Hardware.Models;
using Newtonsoft.Json;
using Xunit;

namespace GALMEZA.Hardware.Tests.Serial;

public class ChromaConfigTests
{
    [Fact]
    public void LoadsEditsClonesAndSavesJson()
    {
        const string json = """
            {"Regions":[[0,9],[20,29]],"Presets":[{"Fx":3,"Type":1,"argb":"#FF00FF00"},{"Fx":0,"Type":0,"argb":"#80FF0000"}]}
            """;
        var config = JsonConvert.DeserializeObject<ChromaConfigDescriptor>(json);
        config.UpdateEditableData();
        Assert.Equal([(0, 9), (20, 29)], config.NestRegions.Select(r => (r.Start, r.End)));
        Assert.Equal(20, config.LedCount);
        Assert.Equal(Color.FromArgb(255, 0, 255, 0), config.Presets[0].Color);
        Assert.Equal(Color.FromArgb(128, 255, 0, 0), config.GetDefaultColor());

        var copy = (ChromaConfigDescriptor)config.Clone();
        copy.NestRegions.Add(new ChromaRegion(40, 44));
        copy.Presets[0].Color = Color.FromArgb(255, 1, 2, 3);
        copy.UpdateSerializableData();
        Assert.Equal(2, config.NestRegions.Count);
        Assert.Equal("#FF00FF00", config.Presets[0].ColorStr);

        var saved = JObject(JsonConvert.SerializeObject(copy));
        Assert.Equal("[[0,9],[20,29],[40,44]]", saved["Regions"].ToString(Formatting.None));
        Assert.Equal("#FF010203", (string)saved["Presets"][0]["argb"]);
        Assert.Null(saved["NestRegions"]);
        Assert.Null(saved["LedCount"]);

        var reloaded = JsonConvert.DeserializeObject<ChromaConfigDescriptor>(saved.ToString());
        reloaded.UpdateEditableData();
        Assert.Equal(25, reloaded.LedCount);
        Assert.Equal(Color.FromArgb(255, 1, 2, 3), reloaded.Presets[0].Color);
    }

    [Fact]
    public void DefaultHasOnlyTheDefaultPresetAndBadRegionsAreRefused()
    {
        var standard = ChromaConfigDescriptor.Default();
        Assert.Equal(ChromaPresetType.Default, Assert.Single(standard.Presets).Type);
        Assert.Null(standard.NestRegions);
        Assert.Equal(0, standard.LedCount);
        Assert.Empty(((ChromaConfigDescriptor)standard.Clone()).NestRegions);

        var config = JsonConvert.DeserializeObject<ChromaConfigDescriptor>("""{"Regions":[[0,9],[1,2,3]],"Presets":[]}""");
        Assert.Equal(Color.Empty, config.GetDefaultColor());
        Assert.Throws<InvalidOperationException>(config.UpdateEditableData);
    }

    private static Newtonsoft.Json.Linq.JObject JObject(string text) => Newtonsoft.Json.Linq.JObject.Parse(text);
}
