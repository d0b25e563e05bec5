/*
 * Pairs an observable collection of input actuators with one of output actuators.
 */
namespace GALMEZA.Hardware.Devices
{
    using System.Collections.ObjectModel;
    using System.Text.Json.Serialization;
    using GALMEZA.Utilities;
    using Newtonsoft.Json;

    public record Actuators(ObservableCollection<Actuator> Inputs, ObservableCollection<Actuator> Outputs);
}
