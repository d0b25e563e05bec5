/*
 * Gives Sparrowhawk channels A and B the integer values 0 and 1.
 */
namespace GALMEZA.Models.Devices.Sparrowhawk
{
    public enum CHANNELS
    {
        CHANNEL_A = 0,
        CHANNEL_B = 1,
    }
}
