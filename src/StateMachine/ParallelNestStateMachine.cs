/*
 * Extends the base state machine to several nests: each incoming device frame carries its nest in
 * byte 5, so status updates and events are scoped to that nest instead of nest 0. ProcessSMSignal
 * decodes the frame, checks the code against the loaded signal dictionary, updates that nest's
 * status text, then hands off to ProcessSignal. ProcessSignal raises a nest-specific event
 * declared here, where one exists, followed by the matching base-class event. Callers can listen
 * to either set.
 */
using System;
using System.Reflection;
using log4net;

namespace GALMEZA.Hardware.StateMachine
{
    public class ParallelNestStateMachine: StateMachineBase
    {
        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Unlike the base events, these handlers receive no sender, only the nest number from the
        /// frame.
        /// </summary>
        public delegate void ParallelNestEvent(int nest);
        public delegate void ParallelNestSignalEvent(int nest, uint signal);

        public event ParallelNestEvent ParallelNestUUTInsertedEvent;
        public event ParallelNestEvent ParallelNestUUTRemovedEvent;
        public event ParallelNestEvent ParallelNestStartTestEvent;
        public event ParallelNestEvent ParallelNestReadBarcodeEvent;
        public event ParallelNestSignalEvent ParallelNestUnhandledSignalEvent;

        /// <summary>
        /// The base constructor subscribes ProcessSMSignal to the device, and since that method is
        /// virtual the override below is what handles frames; the base constructor may also call
        /// Initialize before the Loaded message is logged.
        /// </summary>
        public ParallelNestStateMachine(GALMEZA.Hardware.Interfaces.IStateMachineDevice stateMachieneDevice, bool initializeRightAway, string CultureString, int nests) :base(stateMachieneDevice,initializeRightAway,CultureString, nests) {
            _log.Debug($"Loaded");
        }

        /// <summary>
        /// Maps a known signal to its per-nest event. Every UnitInserted code and every
        /// UnitRemoved code raises the same event, so the position in the signal is dropped and
        /// only the frame's nest is reported. Any signal not listed here raises the unhandled event
        /// with both nest and signal.
        /// </summary>
        public void ProcessSignal(uint signal, int nest) {
            switch (signal)
            {
                case (int)SMBaseSignals.Initializing:
                    RaiseEventInitializing();
                    break;
                case (int)SMBaseSignals.PauseTest:
                    RaiseEventPauseTest(nest);
                    break;
                case (int)SMBaseSignals.PCCleanup:
                    RaiseEventCleanup();
                    break;
                case (int)SMBaseSignals.StartTest:
                    ParallelNestStartTestEvent?.Invoke(nest);
                    RaiseEventStartTest(nest);
                    break;
                case (int)SMBaseSignals.BarcodeRead:
                    ParallelNestReadBarcodeEvent?.Invoke(nest);
                    RaiseEventReadBarcode(nest);
                    break;
                case (int)SMParallelSignals.UnitInsertedN0:
                case (int)SMParallelSignals.UnitInsertedN1:
                case (int)SMParallelSignals.UnitInsertedN2:
                case (int)SMParallelSignals.UnitInsertedN3:
                case (int)SMParallelSignals.UnitInsertedN4:
                case (int)SMParallelSignals.UnitInsertedN5:
                case (int)SMParallelSignals.UnitInsertedN6:
                case (int)SMParallelSignals.UnitInsertedN7:
                case (int)SMParallelSignals.UnitInsertedN8:
                case (int)SMParallelSignals.UnitInsertedN9:
                    ParallelNestUUTInsertedEvent?.Invoke(nest);
                    RaiseEventUnitInserted(nest);
                    break;
                case (int)SMParallelSignals.UnitRemovedN0:
                case (int)SMParallelSignals.UnitRemovedN1:
                case (int)SMParallelSignals.UnitRemovedN2:
                case (int)SMParallelSignals.UnitRemovedN3:
                case (int)SMParallelSignals.UnitRemovedN4:
                case (int)SMParallelSignals.UnitRemovedN5:
                case (int)SMParallelSignals.UnitRemovedN6:
                case (int)SMParallelSignals.UnitRemovedN7:
                case (int)SMParallelSignals.UnitRemovedN8:
                case (int)SMParallelSignals.UnitRemovedN9:
                    ParallelNestUUTRemovedEvent?.Invoke(nest);
                    RaiseEventUnitRemoved(nest);
                    break;
                default:
                    ParallelNestUnhandledSignalEvent?.Invoke(nest, signal);
                    RaiseEventUnhandledSignal(signal, nest);
                    break;
            }
        }

        /// <summary>
        /// Frames need at least six bytes; a shorter array throws inside the try and is only
        /// logged. Example: bytes 3 and 4 of 0x01 and 0x23 give signal 0x0123, and byte 5 of 2
        /// gives nest 2.
        /// </summary>
        public override void ProcessSMSignal(byte[] data)
        {
            try
            {   int signal = (data[3] << 8) | data[4];
                int nest = (data[5]);
                string status;
                if (!SignalDict.TryGetValue(signal, out status))
                {   // unknown signal
                    _log.Error(string.Format("SM UnknownSignal: 0x{0:X4}", signal));
                    RaiseEventUnknownSignal((uint)signal, nest);
                    return;
                }
                // An empty status text marks a known signal that changes no status. A nest byte of
                // 10 maps to AllNests and updates every entry; a nest past the end of the status
                // list is ignored by SetNestStatus.
                if (!string.IsNullOrEmpty(status))
                {   //Notify status update
                    SetNestStatus((StateMachineNest)nest, status);
                    RaiseStatusReportThread();
                }
                // This override never calls UserProcess, so overriding UserProcess in a subclass
                // does not change dispatch here; exceptions thrown by event handlers in
                // ProcessSignal reach the catch below.
                ProcessSignal((uint)signal, nest);   //processes the signal
            }
            catch (Exception ex)
            {
                _log.Error("Cannot process signal", ex);
            }
        }
    }
}
