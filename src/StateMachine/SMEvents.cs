/*
 * Declares a handler type that receives a raw byte array.
 */
namespace GALMEZA.Hardware.StateMachine
{
    public delegate void StateMachineDeviceEvent(byte[] data);
}
