namespace GALMEZA.Hardware.Devices;

//---------------------------------------------------------------------------------------------------
// Helpers
//---------------------------------------------------------------------------------------------------

public static class MotorHelper
{
    /// <summary>
    /// Gets the motor enum option based on it's adapter address.
    /// </summary>
    public static Motor GetMotorName(int address)
    {
        // Maps adapter addresses 0 to 5 to fixed motors. Any other value, including a negative
        // one, gives Motor.NotDefined rather than throwing.
        return address switch
        {
            0 => Motor.Speedo,
            1 => Motor.Tacho,
            2 => Motor.Fuel,
            3 => Motor.Temp,
            4 => Motor.Battery,
            5 => Motor.Oil,
            _ => Motor.NotDefined
        };
    } // GetMotorName
} // MotorHelper
