/*
 * Drives a device-side state machine from the PC. StateMachineBase subscribes to the device's
 * signal event and decodes each incoming frame into a 16-bit code. It looks that code up in a
 * code-to-status dictionary loaded from an XML file, updates the per-nest status texts and raises
 * the event mapped to the code. In the other direction, the public command methods wrap
 * SendSignal, which forwards a code and nest to the device and turns any exception into a logged
 * false.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using log4net;
using GALMEZA.Utilities;
using System.Threading;

using GALMEZA.Hardware.Interfaces;
using GALMEZA.MVVM;
using GALMEZA.CommonModels.StateMachine;


namespace GALMEZA.Hardware.StateMachine
{
    /// <summary>
    /// Nest values 0 to 9 address single entries of NestStatus; AllNests is the value SetNestStatus
    /// treats as every entry.
    /// </summary>
    public enum StateMachineNest
    {
        Nest0 = 0,
        Nest1 = 1,
        Nest2 = 2,
        Nest3 = 3,
        Nest4 = 4,
        Nest5 = 5,
        Nest6 = 6,
        Nest7 = 7,
        Nest8 = 8,
        Nest9 = 9,
        AllNests = 10
    }

    public class StateMachineBase: BindableBase,IStateMachine
    {
        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly IStateMachineDevice _smDevice;
        private ObservableCollection<string> _nestStatus;
        /// <summary>
        /// After the constructor loads the file, this is the dictionary object held by SMhelper
        /// itself, so a later load or edit through SMhelper changes what this machine sees. Each
        /// value is the status text shown when that code arrives, and an empty text means no status
        /// change.
        /// </summary>
        public IReadOnlyDictionary<int, string> SignalDict { get; set; }
        public IStateMachineDevice Device => _smDevice;
        /// <summary>
        /// Each get builds a fresh dictionary of wrappers; set copies the texts into a new
        /// dictionary, which detaches SignalDict from SMhelper's shared one.
        /// </summary>
        public IReadOnlyDictionary<int, StateMachineSignal> SignalDictionary
        {
            get => SignalDict.ToDictionary(p => p.Key, p => new StateMachineSignal(p.Key, p.Value));
            set => SignalDict = value.ToDictionary(p => p.Key, p => p.Value.Value);
        }
        public bool BarcodeEnabled { get; private set; }
        public string SignalFilename { get; set; }
        public int HWindex { get; set; }

        /// <summary>
        /// Holds one text per nest; replacing the collection raises a property change, while
        /// SetNestStatus edits items in place, which surfaces only as collection change
        /// notifications.
        /// </summary>
        public ObservableCollection<string> NestStatus
        {
            get => _nestStatus;
            set => SetProperty(ref _nestStatus, value);
        }
        
    

        public event SMevNoParameters EventInitializing;
        public event SMevNest EventStartTest;
        public event SMevNest EventPauseTest;
        public event SMevNest EventReadBarcode;
        public event SMevNest EventUnitInserted;
        public event SMevNest EventUnitRemoved;
        public event SMevNoParameters EventCleanup;
        public event SMevUnhandledSignal EventUnknownSignal;
        public event SMevUnhandledSignal EventUnhandledSignal;
        public event SMevUnhandledSignal EventCustomSignal;
        public event SMevNoParameters EventStatusUpdated;
        

        /// <summary>
        /// With nests of 3 the list holds Nest 1, Nest 2 and Nest 3 until the first status arrives;
        /// with 0 or less it stays empty and every SetNestStatus call does nothing.
        /// </summary>
        public StateMachineBase(IStateMachineDevice smDevice, bool initializeRightAway, string CultureString, int nests = 1)
        {

            NestStatus = new ObservableCollection<string>();
            for (int i = 0; i < nests; i++)
            {
                NestStatus.Add($"Nest {i + 1}");
            }
            _smDevice = smDevice;
            // ProcessSMSignal is virtual, so a subclass override is what receives frames.
            _smDevice.OnSmSignalEv += ProcessSMSignal;
            try
            {
                // Culture MX picks signals.xml; any other value, including null, picks
                // signals-US.xml, read from the application base directory.
                SignalFilename = CultureString == "MX" ? "signals.xml" : "signals-US.xml";
                SMhelper.GetSignals(AppDomain.CurrentDomain.BaseDirectory + SignalFilename);
                SignalDict = SMhelper.GetSignalsDictionary();
            }
            catch (Exception ex)
            {
                // If loading fails, an empty dictionary makes every incoming code count as unknown
                // rather than failing on lookup.
                SignalDict = new Dictionary<int, string>();
                _log.Error($"Cannot load sm signal file: {ex.Message}", ex);
            }

            SetNestStatus(StateMachineNest.AllNests, "Initializing");

            // A disconnected device skips Initialize even when initializeRightAway is set; the
            // object still exists and Initialize can be called later.
            if (!_smDevice.IsConnected)
            {
                _log.Error("SM cannot start, v32 is not connected");
                return;
            }
            if (initializeRightAway)
            {
                Initialize();
            }
        }

        protected void RaiseEventInitializing()
        {
            EventInitializing?.Invoke(this);
        }

        protected void RaiseEventStartTest(int nest) {
            EventStartTest?.Invoke(this, nest);
        }

        protected void RaiseEventPauseTest(int nest)
        {
            EventPauseTest?.Invoke(this, nest);
        }

        protected void RaiseEventReadBarcode(int nest)
        {
            EventReadBarcode?.Invoke(this, nest);
        }

        protected void RaiseEventUnitInserted(int nest)
        {
            EventUnitInserted?.Invoke(this, nest);
        }

        protected void RaiseEventUnitRemoved(int nest)
        {
            EventUnitRemoved?.Invoke(this, nest);
        }

        protected void RaiseEventCleanup()
        {
            EventCleanup?.Invoke(this);
        }

        protected void RaiseEventUnknownSignal(uint signal, int nest = 0)
        {
            EventUnknownSignal?.Invoke(this, nest, signal);
        }

        /// <summary>
        /// Two events fire for the same code, in this order; a handler of the first that throws
        /// stops the second from being raised.
        /// </summary>
        protected void RaiseEventUnhandledSignal(uint signal, int nest = 0)
        {
            EventUnhandledSignal?.Invoke(this, nest, signal);
            EventCustomSignal?.Invoke(this, nest, signal);
        }

        protected void RaiseEventSMStatusUpdated()
        {
            EventStatusUpdated?.Invoke(this);
        }

        /// <summary>
        /// True means SMInitialize returned without throwing; false means it threw and the error
        /// was logged.
        /// </summary>
        public virtual bool Initialize()
        {
            try
            {
                _smDevice.SMInitialize();   //send signal to v32 to initialize the SM.
                return true;
            }
            catch (Exception ex)
            {
                _log.Error("SM Cannot initialize", ex);
                return false;
            }
        }

        public virtual bool IsConnected()
        {
            return _smDevice.IsConnected;
        }

        /// <summary>
        /// These wrappers discard SendSignal's result except Disable and Ready, so callers of the
        /// void ones cannot tell whether the send failed.
        /// </summary>
        public virtual void BarcodeAck()
        {
            SendSignal(SMBaseSignals.BarcodeACK);
        }

        public virtual void BarcodeNack()
        {
            SendSignal(SMBaseSignals.BarcodeNACK);
        }

        public virtual bool Disable()
        {
            return SendSignal(SMBaseSignals.DisableSM);
        }

        public virtual void Freeze()
        {
            SendSignal(SMBaseSignals.FreezeSM);
        }

        public virtual void Kill()
        {
            SendSignal(SMBaseSignals.KillSM);
        }


        public virtual bool Ready()
        {
            return SendSignal(SMBaseSignals.PCReady);
        }

        public virtual void Reinitialize()
        {
            SendSignal(SMBaseSignals.ReinitializeSM);
        }

        public virtual void Restore()
        {
            SendSignal(SMBaseSignals.RestoreSM);
        }

        public virtual void SendContinue()
        {
            SendSignal(SMBaseSignals.Continue);
        }

        public virtual void SendAbort()
        {
            SendSignal(SMBaseSignals.Abort);
        }

        public virtual void Shutdown()
        {
            SendSignal(SMBaseSignals.ShutdownSM);
        }

        public virtual void SendSignalToNest(SMBaseSignals signal, byte nest)
        {   //non blocking.
            SendSignal(signal, nest);
        }

        /// <summary>
        /// Sends two signals in order, TestFinished then the verdict, to nest 0; the verdict goes
        /// out even if the first send failed.
        /// </summary>
        public virtual void TestFinished(bool result)
        {
            SendSignal(SMBaseSignals.TestFinished);
            SendSignal(result ? SMBaseSignals.TestPassed : SMBaseSignals.TestFailed);
        }
        public virtual void TestFinishedInNest(bool result, byte nest = 0)
        {
            SendSignal(SMBaseSignals.TestFinished, nest);
            SendSignal(result ? SMBaseSignals.TestPassed : SMBaseSignals.TestFailed, nest);
        }

        /// <summary>
        /// Signal codes are big-endian in bytes 3 and 4: bytes 0x10 and 0x05 give 0x1005. Frames
        /// shorter than five bytes throw into the catch and are only logged.
        /// </summary>
        public virtual void ProcessSMSignal(byte[] data)
        {
            try
            {   //signal is 2 bytes, first is index 3 and second index 4
                int signal = (data[3] << 8) | data[4];
                string status;
                if (!SignalDict.TryGetValue(signal, out status))
                {   // unknown signal
                    _log.Error(string.Format("SM UnknownSignal: 0x{0:X4}", signal));
                    RaiseEventUnknownSignal((uint)signal);
                    return;
                }
                string signalName = Enum.GetName(typeof(SMBaseSignals), signal);
                if (string.IsNullOrEmpty(signalName))
                {
                    signalName = string.Format("0x{0:X4}", signal);
                }
                if (!string.IsNullOrEmpty(status))
                {   //Notify status update
                    // The base frame has no nest byte, so a status applies to every nest.
                    SetNestStatus(StateMachineNest.AllNests, status);
                    // Status subscribers run on their own thread and may observe the update before
                    // or after UserProcess raises the signal's event.
                    RaiseStatusReportThread();
                }
                this.UserProcess((uint)signal);   //processes the signal
                _log.Debug($"Signal: {signalName} was processed");
            }
            catch (Exception ex)
            {
                _log.Error("Cannot process signal", ex);
            }
        }

        /// <summary>
        /// Starts one background thread per update, so subscribers run off the caller's thread and
        /// do not keep the process alive; the try covers only starting the thread, not exceptions
        /// thrown by handlers.
        /// </summary>
        protected void RaiseStatusReportThread()
        {
            try
            {
                new Thread(() => RaiseEventSMStatusUpdated())
                { IsBackground = true }.Start();
            }
            catch (Exception ex)
            {
                _log.Error("Cannot invoke sm signal thread", ex);
            }
        }

        /// <summary>
        /// Every mapped code is reported for nest 0. A subscriber that throws is logged here and
        /// stops later subscribers of that event; ProcessSMSignal still logs the code as processed.
        /// </summary>
        public virtual void UserProcess(uint signal)
        {   
            try
            {
                switch (signal)
                {
                    case (int)SMBaseSignals.Initializing:
                        RaiseEventInitializing();
                        break;
                    case (int)SMBaseSignals.StartTest:
                        RaiseEventStartTest(0);
                        break;
                    case (int)SMBaseSignals.PauseTest:
                        RaiseEventPauseTest(0);
                        break;
                    case (int)SMBaseSignals.PCCleanup:
                        RaiseEventCleanup();
                        break;
                    case (int)SMBaseSignals.BarcodeRead:
                        RaiseEventReadBarcode(0);
                        break;
                    case (int)SMBaseSignals.UnitInserted:
                        RaiseEventUnitInserted(0);
                        break;
                    case (int)SMBaseSignals.UnitRemoved:
                        RaiseEventUnitRemoved(0);
                        break;
                    default:
                        RaiseEventUnhandledSignal(signal);
                        break;
                }
            }
            catch(Exception ex)
            {
                _log.Error($"SMsignal event threw an exception: {ex.Message}",ex);
            }
        }

        #region private methods

        /// <summary>
        /// Any code is passed through as the enum value; exceptions from the device become a logged
        /// false.
        /// </summary>
        private bool SendSignal(SMBaseSignals signal, byte nest = 0)
        {   
            try
            {
                return _smDevice.SMSignalSend((uint)signal, nest);   
            }
            catch (Exception ex)
            {
                _log.Error($"cannot send signal to v32: {ex.Message}", ex);
                return false;
            }
        }
        #endregion

        public virtual bool SendCustomSignal(uint signal, byte nest) => SendSignal((SMBaseSignals)signal, nest);

        /// <summary>
        /// Only kept here: the device has no command that carries it.
        /// </summary>
        public virtual void SetBarcodeState(bool enabled) => BarcodeEnabled = enabled;

        /// <summary>
        /// Memory calls forward directly with no try, so device exceptions reach the caller, unlike
        /// the signal sends.
        /// </summary>
        public void WriteMemory(int address, uint value) => _smDevice.WriteMemory(address, value);
        public void WriteMemory(int address, IEnumerable<uint> values) => _smDevice.WriteMemory(address, values);
        public uint ReadMemory(int address) => _smDevice.ReadMemory(address);
        public IEnumerable<uint> ReadMemory(int address, int length) => _smDevice.ReadMemory(address, length);
        public void MemoryClear() => _smDevice.MemoryClear();

        /// <summary>
        /// Example with four entries: Nest2 sets index 2, Nest7 is ignored, AllNests sets all four.
        /// </summary>
        public virtual void SetNestStatus(StateMachineNest nest, string status)
        {
            if (nest == StateMachineNest.AllNests)
            {
                for (var i = 0; i < NestStatus.Count; i++)
                {
                    NestStatus[i] = status;
                }
            }
            else
            {
                if ((int)nest < NestStatus.Count)
                {
                    NestStatus[(int)nest] = status;
                }
            }
        }
    }
}
