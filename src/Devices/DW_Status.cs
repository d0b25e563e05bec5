/*
 * Holds a mutable snapshot of a link's state: two flags for progress and link status, plus a
 * status error and a stack error.
 */
namespace GALMEZA.Hardware.Devices;

public class DW_Status
{
    public bool        InProgress;
    public bool        LinkIsUp;
    public STATUS_ERROR DW_Error;
    public STACK_ERROR  DW_StackError;
    public DW_Status()
    {
        InProgress    = false;
        LinkIsUp      = false;
        DW_StackError = STACK_ERROR.ERROR_NONE;
        DW_Error      = STATUS_ERROR.NONE;
    }
    
    /// <summary>
    /// Both constructors start with no status or stack error, so only the two flags can be set at
    /// construction.
    /// </summary>
    public DW_Status(bool inProgress, bool linkIsUp)
    {
        InProgress    = inProgress;
        LinkIsUp      = linkIsUp;
        DW_StackError = STACK_ERROR.ERROR_NONE;
        DW_Error      = STATUS_ERROR.NONE;
    }
}
