/*
 * Codes run from 0 to 4; Valid and Empty implicitly take 3 and 4.
 */
namespace GALMEZA.Hardware.Protocols
{
    public enum SlotStatus
    {
        Finished  = 0,
        Pending = 1,
        Invalid = 2 ,
        Valid,
        Empty,
    }

}
