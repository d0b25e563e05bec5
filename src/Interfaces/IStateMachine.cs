using System;
using GALMEZA.CommonModels.StateMachine;
using System.Collections.Generic;
using GALMEZA.Hardware.StateMachine;
using GALMEZA.Hardware.Models;
using static GALMEZA.Hardware.StateMachine.SMBaseSignals;

namespace GALMEZA.Hardware.Interfaces
{
    /// <summary>
    /// Represents the Cleanup callback.
    /// </summary>
    public delegate void SMevNoParameters(IStateMachine sender);

    /// <summary>
    /// Represents a state machine signal has been received.
    /// </summary>
    public delegate void SMevNest(IStateMachine sender, int nest);

    /// <summary>
    /// Represents a custom defined signal has been received by the machine.
    /// </summary>
    public delegate void SMevUnhandledSignal(IStateMachine sender, int nest, UInt32 signal);


    /// <summary>
    /// Interface to which all State Machines must correspond.
    /// </summary>
    public interface IStateMachine
    {


        #region Properties


        /// <summary>
        /// Gets the instance of the SM Device.
        /// </summary>
        IStateMachineDevice Device { get; }

        /// <summary>
        /// Gets a list of custom defined signals in this project.
        /// </summary>
        IReadOnlyDictionary<int, StateMachineSignal> SignalDictionary { get; set; }


        #endregion

        #region Methods


        /// <summary>
        /// Returns true if the instance of this State Machine is currently connected.
        /// </summary>
        bool IsConnected();


        /// <summary>
        /// Triggers the PC Ready event.
        /// </summary>
        bool Ready();


        /// <summary>
        /// Stops this instance of this state machine, will remove all "PC Ready" action in the PC..
        /// </summary>
        void Kill();


        /// <summary>
        /// Triggers when a test is finished in the simple state machine 
        /// </summary>
        void TestFinished(bool result);

        /// <summary>
        /// Triggers when a test is finished in nested architecture state machine.
        /// </summary>
        void TestFinishedInNest(bool result, byte nest);

        /// <summary>
        /// Triggers the acceptance of the barcode in the state machine.
        /// </summary>
        void BarcodeAck();

        /// <summary>
        /// Triggers the rejection of the barcode in the state machine.
        /// </summary>
        void BarcodeNack();


        /// <summary>
        /// Triggers the disabling of the state machine.
        /// </summary>
        bool Disable();


        /// <summary>
        /// Triggers a SM Freeze without changing to internal state.
        /// </summary>
        void Freeze();


        /// <summary>
        /// Triggers the restore of the state machine to its current state.
        /// </summary>
        void Restore();


        /// <summary>
        /// Triggers the initialization of the state machine, then initializes the IO given the port mask.
        /// </summary>
        bool Initialize();


        /// <summary>
        /// Resets the state machine to its initial state.
        /// </summary>
        void Reinitialize();


        /// <summary>
        /// Triggers the continue action in the state machine.
        /// </summary>
        void SendContinue();


        /// <summary>
        /// Triggers the abort action in the state machine.
        /// </summary>
        void SendAbort();


        /// <summary>
        /// Triggers the communitacion commands to shutdown the entire state machine.
        /// </summary>
        void Shutdown();


        /// <summary>
        /// Processes the internal response when the state machine has sent a signal. 
        /// </summary>
        void ProcessSMSignal(byte[] data);


        /// <summary>
        /// Writes a memory position in the state machine.
        /// </summary>
        void WriteMemory(int address, uint value);


        /// <summary>
        /// Writes a memory group in the state machine.
        /// </summary>
        void WriteMemory(int address, IEnumerable<uint> values);


        /// <summary>
        /// Reads a memory position in the state machine.
        /// </summary>
        uint ReadMemory(int address);


        /// <summary>
        /// Reads a memory group in the state machine.
        /// </summary>
        IEnumerable<uint> ReadMemory(int address, int length);


        /// <summary>
        /// Clears all the memory positions in the state machine.
        /// </summary>
        void MemoryClear();


        /// <summary>
        /// Preconfigures the state machine barcode. Will be added when SM is initialized or when is reinitialized.
        /// </summary>
        void SetBarcodeState(bool enabled);


        /// <summary>
        /// Sends a custom signal to the state machine.
        /// </summary>
        bool SendCustomSignal(uint signal, byte nest);

        #endregion

        #region Events

        /// <summary>
        /// Triggered when a state machine has initialized in PC.
        /// </summary>
        event SMevNoParameters EventInitializing;

        /// <summary>
        /// Triggered when the state machine has shutdown.
        /// </summary>
        event SMevNoParameters EventCleanup;

        /// <summary>
        /// Triggered when a test starts in the state machine.
        /// </summary>
        event SMevNest EventStartTest;


        /// <summary>
        /// Triggered when a pause signal is received in the state machine.
        /// </summary>
        event SMevNest EventPauseTest;


        /// <summary>
        /// Triggered when a barcode signal is received in the state machine.
        /// </summary>
        event SMevNest EventReadBarcode;


        /// <summary>
        /// Triggered when a unit has been inserted in any test position.
        /// </summary>
        event SMevNest EventUnitInserted;


        /// <summary>
        /// Triggered when a unit has been removed from any test position.
        /// </summary>
        event SMevNest EventUnitRemoved;


        /// <summary>
        /// Triggered when a stack signal is received on an undefined signal.
        /// </summary>
        event SMevUnhandledSignal EventUnknownSignal;


        /// <summary>
        /// This event should not be used and will be removed in a future version.
        /// Use <see cref="EventCustomSignal"/> instead.
        /// </summary>
        [Obsolete("This event should not be used and will be removed in a future version. consider using EventCustomSignal instead.")]
        event SMevUnhandledSignal EventUnhandledSignal;


        /// <summary>
        /// Triggered when a stack signal is received on an undefined signal.
        /// </summary>
        event SMevUnhandledSignal EventCustomSignal;


        /// <summary>
        /// Triggered when a status request has been done in the test fixture.
        /// </summary>
        event SMevNoParameters EventStatusUpdated;

        #endregion
    }
}
