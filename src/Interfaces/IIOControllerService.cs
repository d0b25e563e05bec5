using System.Threading.Tasks;
using GALMEZA.CommonModels;
using GALMEZA.CommonModels.Enums;
using GALMEZA.Hardware.Models;

namespace GALMEZA.Hardware.Interfaces
{
    /// <summary>
    /// Service for interacting with GPIO expanders.
    /// </summary>
    public interface IIOControllerService
    {
        /// <summary>
        /// Gets an input port from a device.
        /// </summary>
        int GetInputPort(IODeviceType deviceType, int deviceIndex, int address);

        /// <summary>
        /// Gets an output port from a device.
        /// </summary>
        int GetOutputLatch(IODeviceType deviceType, int deviceIndex, int address);

        /// <summary>
        /// Sets an output bit for a device.
        /// </summary>
        void SetOutputBit(IODeviceType deviceType, int deviceIndex, int address, int outputIndex, bool state, IOType ioType = IOType.Binary);

        /// <summary>
        /// Sets an output latch for a device.
        /// </summary>
        void SetOutputLatch(IODeviceType deviceType, int deviceIndex, int address, int latch, IOType ioType = IOType.Binary);


        /// <summary>
        /// Turns hardware event delivery on or off. When it is on, the callback receives the raw
        /// event bytes.
        /// </summary>
        Task EnableHardwareEventsAsync(bool enabled, HardwareDeviceEvent callback);

        /// <summary>
        /// Tells callers which hardware family this service drives, so they can pick the matching
        /// IODeviceType values.
        /// </summary>
        HardwareDeviceType DeviceType { get; }
    }


    /// <summary>
    /// Provider indirection lets consumers get the service without binding to a concrete
    /// controller.
    /// </summary>
    public interface IIOControllerServiceProvider
    {
        IIOControllerService GetIOControllerService();
    }
}
