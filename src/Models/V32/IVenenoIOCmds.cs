/*
 * Declares a controller's IO commands: reading and writing whole output ports and single output
 * bits, toggling bits, and reading input ports and bits, each addressed by device type and
 * address.
 */
using GALMEZA.CommonModels.Enums;

namespace GALMEZA.Hardware.Models.V32
{
    public interface IVenenoIOCmds
    {
        byte GetOutputPort(IODeviceType type, int address);
        void SetOutputPort(int address, IODeviceType type, byte portValue);
        void SetOutputBit(int address, IODeviceType type, int index, bool state);
        void GetOutputBit(int address, IODeviceType type, int index);
        void SetOutputToggle(int address, IODeviceType type, int index);

        int GetInputPort(IODeviceType type, int address);
        bool GetInputBit(int address, IODeviceType type, int index);
    }
}
