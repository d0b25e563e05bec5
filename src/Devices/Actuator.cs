namespace GALMEZA.Hardware.Devices
{
    using System.Text.Json.Serialization;
    using GALMEZA.MVVM;
    using GALMEZA.Utilities;

    /// <summary>
    /// Door lock and pressure valve
    /// </summary>
    public class Actuator : BindableBase
    {
        /// <summary>
        /// Index -1 marks an actuator not yet placed in the table.
        /// </summary>
        private int _index;
        private string _alias;
        private uint _address;
        private ActuatorType _actuatorType;
        private bool _state;

        /// <summary>
        /// Zero based index defined on table list of the Json file.
        /// </summary>
        public int Index
        {                
            get => _index;
            set => SetProperty(ref _index, value);
        }
        /// <summary>
        /// alias of the device
        /// </summary>
        public string Alias
        {
            get => _alias;
            set => SetProperty(ref _alias, value);
        }
        /// <summary>
        /// Address value in hex or decimal format
        /// </summary>
        public uint Address
        {
            get => _address;
            set => SetProperty(ref _address, value);
        }
        /// <summary>
        /// Type of the actuator: source, sink, relay or input
        /// </summary>
        public ActuatorType ActuatorType
        {
            get => _actuatorType;
            set => SetProperty(ref _actuatorType, value);
        }
        /// <summary>
        /// state of the device, true: on, false: off
        /// </summary>
        [JsonIgnore]
        public bool State
        {
            get => _state;
            set => SetProperty(ref _state, value);
        }

        public Actuator()
        {
            Index = -1;
            Alias = string.Empty;
            State = false;
        }
    }

    /// <summary>
    /// Types of actuator recognized by the controller
    /// </summary>
    public enum ActuatorType
    {
        /// <summary>
        /// Source
        /// </summary>
        Source = 0,
        /// <summary>
        /// Sink
        /// </summary>
        Sink = 1,
        /// <summary>
        /// Relay
        /// </summary>
        Relay = 2,
        /// <summary>
        /// Input
        /// </summary>
        Input = 3
    }
}
