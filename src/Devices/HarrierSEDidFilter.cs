/*
 * Reads a JSON file that lists CAN channels and ID strings, then flags every ID on every listed
 * channel of each given device's HarrierSE through FlagDiagnosticID.
 */
using System.ComponentModel;
using System.Text.Json;
using Serilog;

namespace GALMEZA.Hardware.Devices
{
    /// <summary>
    /// Deserialised through its primary constructor, with names matched case-insensitively, so keys
    /// such as canChannels and ids fill these lists.
    /// </summary>
    public class HarrierSEDidConfig(List<byte> canChannels, List<string> ids)
    {
        public List<byte> CanChannels { get; } = canChannels;
        public List<string> Ids { get; } = ids;
    }

    public static class HarrierSEDidFilter
    {
        public static void Setup(IEnumerable<Aquarius> aquariusDevices, string path)
        {
            if (aquariusDevices == null)
            {
                throw new ArgumentNullException(nameof(aquariusDevices));
            }

            if (string.IsNullOrEmpty(path))
            {
                throw new ArgumentException($"'{nameof(path)}' cannot be null or empty", nameof(path));
            }
            var fileContent = File.ReadAllText(path);
            var cfg = JsonSerializer.Deserialize<HarrierSEDidConfig>(fileContent, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // An empty channel list is rejected, while an empty Ids list simply flags nothing.
            if (cfg.CanChannels.Count == 0)
            {
                throw new InvalidOperationException("No CAN channels found in json file");
            }
            foreach (var aqua in aquariusDevices)
            {
                foreach (var hexStr in cfg.Ids)
                {
                    var converter = new Int32Converter();
                    foreach (var channel in cfg.CanChannels)
                    {
                        try
                        {
                            // Int32Converter reads a string with a 0x prefix as hexadecimal and
                            // any other string as decimal. A failure for one ID and channel is
                            // logged and the loops carry on.
                            aqua.HarrierSE.FlagDiagnosticID(channel, (int)converter.ConvertFromString(hexStr));
                        }
                        catch (Exception ex)
                        {
                            Log.Error(ex, "Cannot configure id: {Id}", hexStr);
                        }
                    }
                }
            }
        }
    }
}
