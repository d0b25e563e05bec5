/*
 * Four Sparrowhawk references, three numbered plus ground, valued 0 through 3.
 */
namespace GALMEZA.Models.Devices.Sparrowhawk
{
    public enum REFERENCE
    {
        REF1 = 0,
        REF2 = 1,
        REF3 = 2,
        REFGND = 3
    }
}
