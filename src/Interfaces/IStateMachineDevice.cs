using System.Collections.Generic;
using GALMEZA.Hardware.Models;
using GALMEZA.Utilities;
using GALMEZA.CommonModels.Interfaces;
using GALMEZA.Hardware.StateMachine;

namespace GALMEZA.Hardware.Interfaces
{
    /// <summary>
    /// Defines an interface for State Machine Device instances.
    /// </summary>
    public interface IStateMachineDevice:IDevice
    {
        /// <summary>
        /// Called the first time the machine sends a Received Source Code Status Flag (0x64)
        /// </summary>
        event HardwareDeviceEvent OnNotificationEv;

        /// <summary>
        /// Called when a 0x64 is detected and reset succeeded on the AVR device.
        /// </summary>
        event HardwareDeviceEvent OnErrorEv;

        /// <summary>
        /// Called when a digital input state change is detected in probe or port 0.
        /// </summary>
        event HardwareDeviceEvent OnInputChangeEv;


        /// <summary>
        /// Called when a digital input is a Defined State Machine Signal.
        /// </summary>
        event HardwareDeviceEvent OnSmSignalEv;


        /// <summary>
        /// Triggers the communication commands to initialize the entire state machine.
        /// </summary>
        void SMInitialize();


        /// <summary>
        /// Sends a signal number to the state machine.
        /// </summary>
        bool SMSignalSend(uint signal, byte nest);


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
    }
}
