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


namespace GALMEZA.Hardware.StateMachine
{
    /// <summary>
    /// AllNests is a broadcast value rather than a real nest index.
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

    /// <summary>
    /// Single-nest base class. Signal codes come from the culture-dependent XML file, and nest
    /// status texts are kept as bindable strings.
    /// </summary>
    public class StateMachineBase: BindableBase,IStateMachine
    {
        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly IStateMachineDevice _smDevice;
        private ObservableCollection<string> _nestStatus;
        public IReadOnlyDictionary<int, string> SignalDict { get; set; }
        public string SignalFilename { get; set; }
        public int HWindex { get; set; }

        public ObservableCollection<string> NestStatus
        {
            get => _nestStatus;
            set => SetProperty(ref _nestStatus, value);
        }
        
    

        public delegate void SMevNoParameters();
        public delegate void SMevNest(int nest);
        public delegate void SMevUnhandledSignal(uint signal);

        public event SMevNoParameters EventInitializing;
        public event SMevNoParameters EventStartTest;
        public event SMevNoParameters EventPauseTest;
        public event SMevNoParameters EventReadBarcode;
        public event SMevNoParameters EventUnitInserted;
        public event SMevNoParameters EventUnitRemoved;
        public event SMevNoParameters EventCleanup;
        public event SMevUnhandledSignal EventUnknownSignal;
        public event SMevUnhandledSignal EventUnhandledSignal;
        public event SMevNoParameters EventStatusUpdated;
        

        /// <summary>
        /// Without a connected device the constructor still loads signals and sets statuses but
        /// never initializes, even when initializeRightAway is true.
        /// </summary>
        public StateMachineBase(IStateMachineDevice smDevice, bool initializeRightAway, string CultureString, int nests = 1)
        {

            NestStatus = new ObservableCollection<string>();
            for (int i = 0; i < nests; i++)
            {
                NestStatus.Add($"Nest {i + 1}");
            }
            _smDevice = smDevice;
            // The handler is attached before signals load, so a frame arriving during loading can
            // see a null SignalDict and will only be logged.
            _smDevice.OnSmSignalEv += ProcessSMSignal;
            try
            {
                // "MX" selects signals.xml. Any other culture string, including null, selects
                // signals-US.xml.
                SignalFilename = CultureString == "MX" ? "signals.xml" : "signals-US.xml";
                SMhelper.GetSignals(AppDomain.CurrentDomain.BaseDirectory + SignalFilename);
                SignalDict = SMhelper.GetSignalsDictionary();
            }
            catch (Exception ex)
            {
                // After a load failure every incoming signal is treated as unknown.
                SignalDict = new Dictionary<int, string>();
                _log.Error($"Cannot load sm signal file: {ex.Message}", ex);
            }

            SetNestStatus(StateMachineNest.AllNests, "Initializing");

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
            EventInitializing?.Invoke();
        }

        protected void RaiseEventStartTest() {
            EventStartTest?.Invoke();
        }

        protected void RaiseEventPauseTest()
        {
            EventPauseTest?.Invoke();
        }

        protected void RaiseEventReadBarcode()
        {
            EventReadBarcode?.Invoke();
        }

        protected void RaiseEventUnitInserted()
        {
            EventUnitInserted?.Invoke();
        }

        protected void RaiseEventUnitRemoved()
        {
            EventUnitRemoved?.Invoke();
        }

        protected void RaiseEventCleanup()
        {
            EventCleanup?.Invoke();
        }

        protected void RaiseEventUnknownSignal(uint signal)
        {
            EventUnknownSignal?.Invoke(signal);
        }

        protected void RaiseEventUnhandledSignal(uint signal)
        {
            EventUnhandledSignal?.Invoke(signal);
        }

        protected void RaiseEventSMStatusUpdated()
        {
            EventStatusUpdated?.Invoke();
        }

        public virtual void Initialize()
        {
            try
            {
                _smDevice.SMInitialize();   //send signal to v32 to initialize the SM.
            }
            catch (Exception ex)
            {
                _log.Error("SM Cannot initialize", ex);
            }
        }

        public virtual bool IsConnected()
        {
            return _smDevice.IsConnected;
        }

        public virtual void BarcodeAck()
        {
            SendSignal(SMBaseSignals.BarcodeACK);
        }

        public virtual void BarcodeNack()
        {
            SendSignal(SMBaseSignals.BarcodeNACK);
        }

        public virtual void Disable()
        {
            SendSignal(SMBaseSignals.DisableSM);
        }

        public virtual void Freeze()
        {
            SendSignal(SMBaseSignals.FreezeSM);
        }

        public virtual void Kill()
        {
            SendSignal(SMBaseSignals.KillSM);
        }


        public virtual void Ready()
        {
            SendSignal(SMBaseSignals.PCReady);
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
        /// Always sends two signals, TestFinished followed by the result, and in that order.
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
        /// Signal code is big-endian in bytes 3 and 4. A frame shorter than five bytes throws and
        /// is only logged.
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
                    EventUnknownSignal?.Invoke((uint)signal);
                    return;
                }
                // The enum name is used only for the log. Codes without an enum member are logged
                // as hex.
                string signalName = Enum.GetName(typeof(SMBaseSignals), signal);
                if (string.IsNullOrEmpty(signalName))
                {
                    signalName = string.Format("0x{0:X4}", signal);
                }
                if (!string.IsNullOrEmpty(status))
                {   //Notify status update
                    // The single-nest flow sets the same status text on all nests.
                    SetNestStatus(StateMachineNest.AllNests, status);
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
        /// The status event runs on a new background thread, so handlers run off the caller's
        /// thread and may run after UserProcess has started.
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
        /// Handler exceptions are caught and logged, so one faulty subscriber cannot stop frame
        /// processing.
        /// </summary>
        public virtual void UserProcess(uint signal)
        {   
            try
            {
                switch (signal)
                {
                    case (int)SMBaseSignals.Initializing:
                        EventInitializing?.Invoke();
                        break;
                    case (int)SMBaseSignals.StartTest:
                        EventStartTest?.Invoke();
                        break;
                    case (int)SMBaseSignals.PauseTest:
                        EventPauseTest?.Invoke();
                        break;
                    case (int)SMBaseSignals.Cleanup:
                        EventCleanup?.Invoke();
                        break;
                    case (int)SMBaseSignals.ReadBarcode:
                        EventReadBarcode?.Invoke();
                        break;
                    case (int)SMBaseSignals.UnitInserted:
                        EventUnitInserted?.Invoke();
                        break;
                    case (int)SMBaseSignals.UnitRemoved:
                        EventUnitRemoved?.Invoke();
                        break;
                    default:
                        EventUnhandledSignal?.Invoke(signal);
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
        /// Send failures are logged and swallowed, so callers never see them. Nest 0 is the default
        /// target.
        /// </summary>
        private void SendSignal(SMBaseSignals signal, byte nest = 0)
        {   
            try
            {
                _smDevice.SMSignalSend((uint)signal, nest);   
            }
            catch (Exception ex)
            {
                _log.Error($"cannot send signal to v32: {ex.Message}", ex);
            }
        }
        #endregion

        /// <summary>
        /// Out-of-range nest values are ignored without a message. Assigning by index raises
        /// collection change notifications for bound views.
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
