using GALMEZA.CommonModels.Enums;
using GALMEZA.Hardware.Protocols;
using GALMEZA.Utilities;

namespace GALMEZA.Hardware.Interfaces
{
    /// <summary>
    /// Interface for Harrier SE related devices.
    /// </summary>
    public interface IHarrierSE: ICanFDStack, ICanStack, IAquariusBoard
    {
        /// <summary>
        /// Gets the SPI address of the device.
        /// </summary>
        int Address { get; set; }

        /// <summary>
        /// Gets the acknowledgement timeout timeout (in ms).
        /// </summary>
        int ACKTimeout { get; set; }

        /// <summary>
        /// Gets the maximum retries for this device.
        /// </summary>
        int MaxRetries { get; set; }


        /// <summary>
        /// Asigns the GALMEZAPort to this instance, so that it handles SM Signals as PortInsert or PortRemove.
        /// </summary>
        void SetGALMEZAPort(GALMEZA.Comm.IP5.GALMEZAPort galmezaPort);

        /// <summary>
        /// Sets an AGATE (VSS) relay state, at the specified address.
        /// </summary>
        void SetRelay(int index, bool state, int address);

   
        /// <summary>
        /// Set all the RGB LEDs to default state (dark) and all block start pins to default value (1)
        /// </summary>
        void SetDefaults();


        /// <summary>
        /// Reads the input port register.
        /// </summary>
        byte ReadInputPort();

        /// <summary>
        /// Reads a single bit input.
        /// </summary>
        bool ReadInput(int index);



        /// <summary>
        /// The LIN bus must be configured with a baud rate before slave responses are added.
        /// </summary>
        void ConfigureLIN(int baudrate);
        /// <summary>
        /// Adds a LIN slave response. if the response size is less than 8, then the extra bytes will be filled to 8 with 0.
        /// </summary>
        /// <param name="id"></param>
        /// <param name="response"> TIf the this byte array contains more bytes than the given, extra bytes will be discarded.</param>
        /// <param name="responseLength">Size of response.</param>
        void LINResponseSlave(byte id, byte[] response, int responseLength);

        /// <summary>
        /// Sets the PWM frequency in Hz.
        /// </summary>
        void SetPWMFrequency(int frequency);

        /// <summary>
        /// Sets a PWM duty cycle for a specific channel.
        /// </summary>
        void SetPWMDutyCycle(int channel, int dutyCycle);

        /// <summary>
        /// Turns off the PWM channel.
        /// </summary>
        void SetPWMOff(int channel);


        /// <summary>
        /// Sets the direction of the BSP port.
        /// </summary>
        void SetBSP(int index, bool state, int address);
 
    }
}
