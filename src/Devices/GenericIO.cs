namespace GALMEZA.Hardware.Devices
{
    using System.ComponentModel;
    using System.Runtime.CompilerServices;
    
    /// <summary>
    /// Generic implementation of relays and valves
    /// </summary>
    public class GenericIO:INotifyPropertyChanged
    {
        private string _outputID;
        private string _device;
        private string _address;
        private string _outIdx;
        private string _alias;
        private bool _state;
        private string _ioType;
        /// <summary>
        /// Output ID number on DigitalIO table
        /// </summary>
        public string OutputID
        {
            get { return _outputID; }
            set 
            {
                // Notification fires only on a real change. Assigning the same value again, or
                // null when already null, raises nothing.
                if (value != _outputID)
                {
                    _outputID = value;
                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Device that handles the io, it could be controller (v32, v42 or HID) or mcp23017
        /// </summary>
        public string Device
        {
            get { return _device; }
            set 
            {
                if (value != _device)
                {
                    _device = value;
                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// address of the device on controller (v32 or v42): From 0-9
        /// </summary>
        public string Address
        {
            get { return _address; }
            set 
            {
                if (value != _address)
                {
                    _address = value;
                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Index of the device: corresponding to pin of the device.
        /// </summary>
        public string HWIndex
        {
            get { return _outIdx; }
            set 
            {
                if (value != _outIdx)
                {
                    _outIdx = value;
                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Alias of the device
        /// </summary>
        public string Alias
        {
            get { return _alias; }
            set 
            {
                if (value != _alias)
                {
                    _alias = value;
                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// State of the device: On = true, off = false
        /// </summary>
        public bool State
        {
            get { return _state; }
            set 
            {
                if (value != _state)
                {
                    _state = value;
                    NotifyPropertyChanged();
                }
            }
        }
        /// <summary>
        /// Type of device
        /// </summary>
        public string IOType 
        {
            get { return _ioType; }
            set 
            {
                if (value != _ioType)
                {
                    _ioType = value;
                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// State always starts off. An assignment here that changes a value raises PropertyChanged,
        /// but no one has subscribed yet during construction.
        /// </summary>
        public GenericIO(string id, string address, string hwIdx, string alias, string device, string IOtype)
        {
            OutputID = id;
            Address = address;
            HWIndex = hwIdx;
            Alias = alias;
            Device = device;
            State = false;
            IOType = IOtype;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setters pass no argument.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        
    }
}
