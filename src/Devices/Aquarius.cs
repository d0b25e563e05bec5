/*
 * Aquarius owns one serial port object that is shared by a set of board objects, and it routes
 * output commands, board searches and default resets to those boards. A constructor creates the
 * boards, chooses the HarrierSE implementation by version number, and then hands the shared port
 * to each board through SetBoardsPort. SetOutput maps an OutputType value to one board call.
 * SearchAnyBoard and GetBoardsCount poll bus addresses under _portLock. SetDefault dispatches on a
 * flags value to per-board reset helpers, which briefly point a board at a given address and then
 * restore it.
 */
namespace GALMEZA.Hardware.Devices
{
    #region ============ Private usings ============
    using GALMEZA.Comm.IP5;
    using GALMEZA.CommonModels;
    using System;
    using System.Collections.Generic;
    using System.IO.Ports;
    using System.Text.RegularExpressions;
    using GALMEZA.Hardware.Interfaces;
    using Serilog;
    #endregion
    public class Aquarius : Device
    {
        /// <summary>
        /// Created once in each constructor and never replaced. The board objects hold this same
        /// instance after SetBoardsPort runs.
        /// </summary>
        private readonly GALMEZAPort galmeZaPort;
        public string COMport { get; private set; }
        public int Baudrate { get; private set; }
        public SparrowHawk SparrowHawk { get; private set; }
        public IHarrierSE HarrierSE { get; private set; }
        public Blackhawk Blackhawk { get; private set; }
        public Falcon Falcon { get; private set; }
        public Owl Owl { get; private set; }
        public SnowOwl SnowOwl { get; private set; }
        public GrayOwl GrayOwl { get; private set; }
        public Milvus Milvus { get; private set; }
        public Cernicalo Cernicalo { get; private set; }
        public Alcotan Alcotan { get; private set; }
        public Gavilan Gavilan { get; private set; }
        /// <summary>
        /// Get set by GetHarrierSE method.
        /// </summary>
        public int HarrierSEVersion { get; private set; }
        public override HardwareDeviceType DeviceType => HardwareDeviceType.Aquarius;
        /// <summary>
        /// Reports false when no port object exists. Otherwise it reflects the port's live state,
        /// which can differ from IsConnected because only Connect updates IsConnected.
        /// </summary>
        public bool IsPortOpen => galmeZaPort != null && galmeZaPort.IsPortOpen;

        /// <summary>
        /// Each member is a single bit, so several boards can be combined for SetDefault, for
        /// example Falcon | Owl = 0x0A. SetDefault tests neither None nor HarrierSE2. The HarrierSE
        /// bit resets whichever Harrier implementation the constructor chose.
        /// </summary>
        [Flags]
        public enum AquariusBoards
        {
            None = 0x0,
            HarrierSE = 0x01,
            Falcon = 0x02,
            Sparrowhawk = 0x04,
            Owl = 0x08,
            SnowOwl = 0x010,
            Blackhawk = 0x020,
            Alcotan = 0x040,
            Gavilan = 0x080,
            Milvus = 0x0100,
            Cernicalo = 0x0200,
            GrayOwl = 0x0400,
            HarrierSE2 = 0x0800
        }

        /// <summary>
        /// Makes the SearchAnyBoard and GetBoardsCount scans run one at a time. No other member of
        /// this class takes this lock.
        /// </summary>
        private readonly object _portLock = new object();

        /// <summary>
        /// Opens the port here, after normalizing its name. IsConnected stays unchanged until
        /// Connect is called. An unsupported harrierVersion throws from GetHarrierSE before the
        /// port is initialized.
        /// </summary>
        public Aquarius(string _COMport, int _baudrate, int harrierVersion = 1)
        {
            // A bare port number like "3" becomes "COM3". The match ignores case and only checks
            // the prefix, so "com3" stays as it is. A null value makes Regex.IsMatch throw.
            if (!Regex.IsMatch(_COMport, "^COM", RegexOptions.IgnoreCase))
            {
                _COMport = "COM" + _COMport;    
            }
            this.COMport = _COMport;
            this.Baudrate = _baudrate;
            this.galmeZaPort = new GALMEZAPort();
            this.SparrowHawk = new SparrowHawk();
            this.HarrierSE = GetHarrierSE(harrierVersion);
            this.Blackhawk = new Blackhawk();
            this.Falcon = new Falcon();
            this.Owl = new Owl();
            this.GrayOwl = new GrayOwl();
            this.SnowOwl = new SnowOwl();
            this.Milvus = new Milvus();
            this.Cernicalo = new Cernicalo();
            this.Alcotan = new Alcotan();
            this.Gavilan = new Gavilan();
            // Runs after every board exists, so SetBoardsPort can hand them the port straight
            // away.
            this.galmeZaPort.InitializePort(_COMport, _baudrate);
            SetBoardsPort();
        }

        /// <summary>
        /// Creates the port object but does not open it. COMport stays null and Baudrate stays 0
        /// until SetPortProperties supplies the values that Connect uses.
        /// </summary>
        public Aquarius(int harrierVersion)
        {
            galmeZaPort = new GALMEZAPort();
            this.SparrowHawk = new SparrowHawk();
            this.Blackhawk = new Blackhawk();
            this.Falcon = new Falcon();
            this.Owl = new Owl();
            this.GrayOwl = new GrayOwl();
            this.SnowOwl = new SnowOwl();
            this.Milvus = new Milvus();
            this.Cernicalo = new Cernicalo();
            this.Alcotan = new Alcotan();
            this.Gavilan = new Gavilan();
            this.HarrierSE = GetHarrierSE(harrierVersion);
            SetBoardsPort();
        }

        /// <summary>
        /// Every board shares the one GALMEZAPort instance, so replies from different board kinds come
        /// back through the same serial port. This has to run after HarrierSE is created, because a
        /// null HarrierSE would throw here.
        /// </summary>
        private void SetBoardsPort()
        {
            SparrowHawk.galmeZaPort = galmeZaPort;
            HarrierSE.SetGALMEZAPort(galmeZaPort);
            Blackhawk.galmeZaPort = galmeZaPort;
            Falcon.galmeZaPort = galmeZaPort;
            Owl.galmeZaPort = galmeZaPort;
            GrayOwl.galmeZaPort = galmeZaPort;
            SnowOwl.galmeZaPort = galmeZaPort;
            Milvus.galmeZaPort = galmeZaPort;
            Cernicalo.galmeZaPort = galmeZaPort;
            Alcotan.galmeZaPort = galmeZaPort;
            Gavilan.galmeZaPort = galmeZaPort;
        }

        /// <summary>
        /// Byte-backed values run from 0 (FalconSink) to 12 (GrayOwlRelay) in declaration order.
        /// SetOutput has no case for ScarabFlipback, so that value ends in its default branch and
        /// throws NotImplementedException.
        /// </summary>
        public enum OutputType : byte
        {
            FalconSink,
            FalconSource,
            FalconRelay,
            SparrowhawkSender,
            HarrierRelay,
            HarrierBsp,
            ScarabRelayFlipback,
            ScarabHomeFlipback,
            ScarabFlipback,
            CernicaloFET,
            AlcotanRelay,
            GavilanRelay,
            GrayOwlRelay
        }

        /// <summary>
        /// Only stores the values. The open port is not touched until the next Connect
        /// re-initializes it with them.
        /// </summary>
        public void SetPortProperties(string comPort, int baudrate)
        {
            COMport = comPort;
            Baudrate = baudrate;
        }

        /// <summary>
        /// HarrierSEVersion is assigned before the switch, so it holds the requested number even
        /// when the switch throws. Version 1 gives HarrierSE, 2 gives HarrierSE2, and anything
        /// else, such as 0 or 3, throws.
        /// </summary>
        private IHarrierSE GetHarrierSE(int harrierVersion)
        {
            HarrierSEVersion = harrierVersion;
            return harrierVersion switch
            {
                1 => new HarrierSE(),
                2 => new HarrierSE2(),
                _ => throw new InvalidOperationException($"Invalid HarrierSE version: {harrierVersion}")
            };
        }

        /// <summary>
        /// Re-initializes the port with the current COMport and Baudrate, then records whether the
        /// port actually opened. It can be called again after ClosePort.
        /// </summary>
        public void Connect()
        {
            if (galmeZaPort == null)
            {
                throw new InvalidOperationException("Aquarius not initialized.");
            }
            galmeZaPort.InitializePort(COMport, Baudrate);
            IsConnected = galmeZaPort.IsPortOpen;
        }

        /// <summary>
        /// Static, so it lists the machine's serial port names without needing an Aquarius
        /// instance.
        /// </summary>
        public static string[] GetMachineCOMPorts()
        {
            return SerialPort.GetPortNames();
        }

        public void ClosePort()
        {
            // The null-conditional makes this a no-op when no port object exists.
            galmeZaPort?.ClosePort();
        }

        /// <summary>
        /// Unpacks the properties object into the positional overload. Only the null check is added
        /// here.
        /// </summary>
        public void SetOutput(AquariusOutputProperties properties)
        {
            if (properties == null)
            {
                throw new ArgumentNullException(nameof(properties));
            }
            SetOutput(properties.Index, properties.State, properties.OutputType, properties.IsExclusive, properties.Address);
        }

        /// <summary>
        /// The board properties are assigned in the constructors, so the ?. guards only matter if a
        /// board becomes null.
        /// </summary>
        public void SetOutput(int index, bool state, OutputType type, bool outputExclusive, int address)
        {
            switch (type)
            {
                case OutputType.FalconSink:
                    Falcon?.SetSinkOutput(index, state, outputExclusive, address);
                    break;
                case OutputType.FalconSource:
                    Falcon?.SetSourceOutput(index, state, outputExclusive, address);
                    break;
                case OutputType.FalconRelay:
                    Falcon?.SetRelayState(index, state, outputExclusive, address);
                    break;
                case OutputType.SparrowhawkSender:
                    SparrowHawk?.SetSenderState(index, state, outputExclusive, address);
                    break;
                case OutputType.HarrierRelay:
                    // The cast keeps only the low 8 bits of index, so 260 becomes 4 unless the
                    // build uses checked arithmetic.
                    HarrierSE?.SetRelay((byte)index, state, address);
                    break;
                case OutputType.HarrierBsp:
                    HarrierSE?.SetBSP(index, state, address);
                    break;
                case OutputType.ScarabRelayFlipback:
                    // The Scarab cases ignore both address and outputExclusive. This relay call
                    // passes a fixed 500 as its last argument.
                    Blackhawk?.ScarabSetRelay(index, state ? Blackhawk.ScarabRelayState.On : Blackhawk.ScarabRelayState.Off, 500);
                    break;
                case OutputType.ScarabHomeFlipback:
                    // Homing ignores state as well, so true and false both start the same call
                    // with a fixed 5000.
                    Blackhawk?.ScarabMotorHome(index, 5000);
                    break;
                case OutputType.CernicaloFET:
                    Cernicalo?.SetFET(index, state, address);
                    break;
                case OutputType.AlcotanRelay:
                    Alcotan?.SetRelay(index, state, address);
                    break;
                case OutputType.GavilanRelay:
                    Gavilan?.SetRelay(index, state, address);
                    break;
                case OutputType.GrayOwlRelay:
                    GrayOwl?.SetRelay(index, state, address);
                    break;
                default:
                    throw new NotImplementedException($"Output type {type} not implemented.");
            }
        }

        /// <summary>
        /// Returns on the first (address, board) pair that answers. Addresses run from 0 to
        /// numAddresses - 1, and boards are tried in the order GetConnectedQueryableBoardList gives
        /// them. For example, numAddresses = 3 tries addresses 0, 1 and 2. Zero or a negative count
        /// skips the loop and returns false.
        /// </summary>
        public bool SearchAnyBoard(int numAddresses)
        {
            if (galmeZaPort == null)
            {
                throw new InvalidOperationException("Aquarius not initialized.");
            }

            if(numAddresses > 15)
            {
                throw new ArgumentOutOfRangeException(nameof(numAddresses), numAddresses, "Can't search for more than 15 addresses");
            }

            // The list is built outside the lock. It only holds references to the board objects,
            // so it needs no port access.
            var boardList = GetConnectedQueryableBoardList();
            lock (_portLock)
            {
                for (byte address = 0; address < numAddresses; ++address)
                {
                    foreach (var board in boardList)
                    {
                        try
                        {
                            if (board.IsBoardConnected(address))
                            {
                                return true;
                            }
                        }
                        catch (Exception)
                        {
                            // move to the next board
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Counts every (address, board kind) pair that answers, across addresses 0 to 15 and the
        /// nine queryable kinds, so the result can range from 0 to 144. For example, a Falcon and
        /// an Owl that both answer at address 2 add 2. Exceptions count as 0 for that pair.
        /// </summary>
        public int GetBoardsCount()
        {
            if (galmeZaPort == null)
            {
                throw new InvalidOperationException("Aquarius not initialized.");
            }

            lock (_portLock)
            {
                int result = 0;
                byte address = 0;
                var boardList = GetConnectedQueryableBoardList();
                for (; address < 16; ++address)
                {
                    foreach (var board in boardList)
                    {
                        try
                        {
                            result += board.IsBoardConnected(address) ? 1 : 0;
                        }
                        catch (Exception)
                        {
                            // move to the next board
                        }
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// Holds nine boards. Blackhawk and GrayOwl are not included, so the two scan methods never
        /// query them. HarrierSE is whichever implementation the constructor chose.
        /// </summary>
        private List<IAquariusBoard> GetConnectedQueryableBoardList()
        {
            return new List<IAquariusBoard>()
            {
                Milvus,
                SparrowHawk,
                Gavilan,
                Falcon,
                Cernicalo,
                Owl,
                SnowOwl,
                HarrierSE,
                Alcotan,
            };
        }

        /// <summary>
        /// Each flag is tested on its own, in the fixed order shown, and several can be set at
        /// once. Each helper logs its own failures instead of throwing, so a failure on one board
        /// does not stop the later resets. Only the port null check throws from here.
        /// </summary>
        public void SetDefault(AquariusBoards boardsToReset, int address)
        {
            if (galmeZaPort == null)
            {
                throw new InvalidOperationException("Aquarius not initialized.");
            }

            if ((boardsToReset & AquariusBoards.HarrierSE) == AquariusBoards.HarrierSE)
            {
                HarrierDefaults(address);
            }

            if ((boardsToReset & AquariusBoards.Falcon) == AquariusBoards.Falcon)
            {
                FalconDefaults(address);
            }

            if ((boardsToReset & AquariusBoards.Sparrowhawk) == AquariusBoards.Sparrowhawk)
            {
                SparrowhawkDefaults(address);
            }

            if ((boardsToReset & AquariusBoards.Blackhawk) == AquariusBoards.Blackhawk)
            {
                BlackhawkDefaults(address);
            }          

            if ((boardsToReset & AquariusBoards.Owl) == AquariusBoards.Owl)
            {
                OwlDefaults(address);
            }                    

            if ((boardsToReset & AquariusBoards.GrayOwl) == AquariusBoards.GrayOwl)
            {
                GrayOwlDefaults(address);
            }

            if ((boardsToReset & AquariusBoards.SnowOwl) == AquariusBoards.SnowOwl)
            {
                SnowOwlDefaults(address);
            }

            if ((boardsToReset & AquariusBoards.Cernicalo) == AquariusBoards.Cernicalo)
            {
                CernicaloDefaults(address);
            }

            if ((boardsToReset & AquariusBoards.Gavilan) == AquariusBoards.Gavilan)
            {
                GavilanDefaults(address);
            }

            if ((boardsToReset & AquariusBoards.Alcotan) == AquariusBoards.Alcotan)
            {
                AlcotanDefaults(address);
            }

            if ((boardsToReset & AquariusBoards.Milvus) == AquariusBoards.Milvus)
            {
                MilvusDefaults(address);
            }
        }

        private void MilvusDefaults(int address)
        {
        }

        /// <summary>
        /// Alcotan takes the address as an argument, so unlike the lock-and-swap helpers it needs
        /// no change to the board's Address.
        /// </summary>
        private void AlcotanDefaults(int address)
        {
            try
            {
                Alcotan.SetRelaysOff(address);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Cannot set Alcotan defaults.");
            }
        }

        /// <summary>
        /// Other code can read Gavilan.Address while this runs, so the helper holds addressLock
        /// while it points the board at the requested address and restores the old address in
        /// finally. OpenAllRelays therefore acts on the requested address without changing the
        /// address a caller sees afterwards. The swap happens before the try, and the restore and
        /// unlock happen in finally even when the call fails.
        /// </summary>
        private void GavilanDefaults(int address)
        {
            Monitor.Enter(Gavilan.addressLock);
            int oldAddress = Gavilan.Address;
            Gavilan.Address = address;
            try
            {
                Gavilan.OpenAllRelays();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Cannot set Gavilan defaults.");
            }
            finally
            {
                Gavilan.Address = oldAddress;
                Monitor.Exit(Gavilan.addressLock);
            }
        }

        /// <summary>
        /// Like Alcotan, Cernicalo receives the address directly, so nothing needs to be locked or
        /// swapped here.
        /// </summary>
        private void CernicaloDefaults(int address)
        {
            try
            {
                Cernicalo.AllOutputsOff(address);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Cannot set Cernicalo defaults.");
            }
        }

        /// <summary>
        /// Uses the same lock, swap and restore pattern as GavilanDefaults, applied to SnowOwl.
        /// </summary>
        private void SnowOwlDefaults(int address)
        {
            Monitor.Enter(SnowOwl.addressLock);
            int oldAddress = SnowOwl.Address;
            SnowOwl.Address = address;
            try
            {
                SnowOwl.OpenAllRelays();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Cannot set SnowOwl defaults.");
            }
            finally
            {
                SnowOwl.Address = oldAddress;
                Monitor.Exit(SnowOwl.addressLock);
            }
        }

        /// <summary>
        /// Uses the same lock, swap and restore pattern, applied to Owl.
        /// </summary>
        private void OwlDefaults(int address)
        {
            Monitor.Enter(Owl.addressLock);
            int oldAddress = Owl.Address;
            Owl.Address = address;
            try
            {
                Owl.OpenAllRelays();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Cannot set Owl defaults.");
            }
            finally
            {
                Owl.Address = oldAddress;
                Monitor.Exit(Owl.addressLock);
            }
        }

        /// <summary>
        /// Uses the same lock, swap and restore pattern, applied to GrayOwl. GrayOwl is reset here
        /// even though the scan list does not query it.
        /// </summary>
        private void GrayOwlDefaults(int address)
        {
            Monitor.Enter(GrayOwl.addressLock);
            int oldAddress = GrayOwl.Address;
            GrayOwl.Address = address;
            try
            {
                GrayOwl.OpenAllRelays();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Cannot set GrayOwl defaults.");
            }
            finally
            {
                GrayOwl.Address = oldAddress;
                Monitor.Exit(GrayOwl.addressLock);
            }
        }

        /// <summary>
        /// Unlike the other helpers, this one swaps the address inside the try, and it changes a
        /// requested address of 0 to 1 before applying it. Every other address passes through
        /// unchanged.
        /// </summary>
        private void BlackhawkDefaults(int address)
        {
            Monitor.Enter(Blackhawk.addressLock);
            int oldAddress = Blackhawk.Address;
            try
            {
                if (address == 0)
                {
                    address = 1;
                }
                Blackhawk.Address = address;
                Blackhawk.SetDefault();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Cannot set Blackhack defaults.");
            }
            finally
            {
                Blackhawk.Address = oldAddress;
                Monitor.Exit(Blackhawk.addressLock);
            }
        }

        /// <summary>
        /// Uses the same lock, swap and restore pattern, applied to SparrowHawk with SetAllOff.
        /// </summary>
        private void SparrowhawkDefaults(int address)
        {
            Monitor.Enter(SparrowHawk.addressLock);
            int oldAddress = SparrowHawk.Address;
            SparrowHawk.Address = address;
            try
            {
                SparrowHawk.SetAllOff();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Cannot set Sparrowhawk defaults.");
            }
            finally
            {
                SparrowHawk.Address = oldAddress;
                Monitor.Exit(SparrowHawk.addressLock);
            }
        }

        /// <summary>
        /// Uses the same lock, swap and restore pattern, applied to Falcon with SetAllOff.
        /// </summary>
        private void FalconDefaults(int address)
        {
            Monitor.Enter(Falcon.addressLock);
            int oldAddress = Falcon.Address;
            Falcon.Address = address;
            try
            {
                Falcon.SetAllOff();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Cannot set Falcon defaults.");
            }
            finally
            {
                Falcon.Address = oldAddress;
                Monitor.Exit(Falcon.addressLock);
            }
        }

        /// <summary>
        /// HarrierSE is typed as an interface, so reaching addressLock depends on the
        /// implementation deriving from AquariusBoard. Otherwise the cast throws before any lock is
        /// taken.
        /// </summary>
        private void HarrierDefaults(int address)
        {
            Monitor.Enter(((AquariusBoard)HarrierSE).addressLock);
            int oldAddress = HarrierSE.Address;
            HarrierSE.Address = address;
            try
            {
                HarrierSE.SetDefaults();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Cannot set HarrierSE defaults.");
            }
            // The PWM calls run even when SetDefaults failed above. Channels 0, 1 and 2 are turned
            // off in order, and the first one that throws skips the rest. The finally on this
            // second try is the only place the address is restored and the lock released.
            try
            {
                HarrierSE.SetPWMOff(0);
                HarrierSE.SetPWMOff(1);
                HarrierSE.SetPWMOff(2);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Cannot set PWM off for HarrierSE.");
            }
            finally
            {
                HarrierSE.Address = oldAddress;
                Monitor.Exit(((AquariusBoard)HarrierSE).addressLock);
            }
        }
    }

    /// <summary>
    /// Carries the same values as the positional SetOutput parameters, so callers can build an
    /// output command as one object.
    /// </summary>
    public class AquariusOutputProperties
    {
        public int Index { get; set; }
        public bool State { get; set; }
        public Aquarius.OutputType OutputType { get; set; }
        public bool IsExclusive { get; set; }
        public int Address { get; set; }
        public int Delay { get; set; }
    }
}
