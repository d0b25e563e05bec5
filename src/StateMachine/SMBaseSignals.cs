namespace GALMEZA.Hardware.StateMachine
{
    /// <summary>
    /// All the available signals in Labview State Machine Template.
    /// </summary>
    public enum SMBaseSignals
    {
        /// <summary>
        /// Signal codes are exchanged with the fixture firmware and must match its table exactly.
        /// Initializing keeps code 0x00 so that older firmware still resolves it.
        /// </summary>
        Initializing = 0x00,                                /* DEPRECATED - [0x00] Initializes IO & LEDs                        */
        StartTest = 0x32,                                   /* Starts test                                                      */
        PauseTest = 0x33,                                   /* Sends test into pause mode                                       */
        PCCleanup = 0x34,                                   /* Finishes all testing (clock calibration, shutdown PC Comm)       */
        BarcodeRead = 0x35,                                 /* Puts machine into read barcode state                             */
        BarcodeReadDone = 0x36,                             /* Finishes barcode reading mode                                    */
        Continue = 0x37,                                    /* Continues from pause state                                       */
        BarcodeNACK = 0x38,                                 /* Not ready for recieving barcode signal                           */
        BarcodeACK = 0x39,                                  /* Ready for recieving barcode signal                               */
        TestPassed = 0x3A,                                  /* Reports test finished okay                                       */
        TestFailed = 0x3B,                                  /* Reports test finished with error                                 */
        /// <summary>
        /// UnitInserted and UnitRemoved are deprecated. Per-position insertion and removal is
        /// carried by SMParallelSignals, using codes 0x10 to 0x23 for positions 0 to 9.
        /// </summary>
        UnitInserted = 0x3C,                                /* DEPRECATED - Force unit in position signal                       */
        UnitRemoved = 0x3D,                                 /* DEPRECATED - Force unit out of position signal                   */
        Abort = 0x3E,                                       /* Abort test                                                       */
        DisableSM = 0x50,                                   /* Stops the state machine from operation                           */
        FreezeSM = 0x51,                                    /* Holds the state machine operation in current state               */
        RestoreSM = 0x52,                                   /* Resumes operation of the machine after a freeze                  */
        ShutdownSM = 0x53,                                  /* Stop all operations, disables IO, and sets state to minimal      */
        KillSM = 0x54,                                      /* Sets state machine to IDLE                                       */
        ReinitializeSM = 0x55,                              /* Resets the State Machine's signals, speed, barcode, IO config    */
        /// <summary>
        /// PCReady uses 0x64, the same value that IStateMachineDevice notification events refer to
        /// as the status flag.
        /// </summary>
        PCReady = 0x64,                                     /* Tells Ultrasonic GALMEZA that the PC has been initialized and is    */

        /// <summary>
        /// Values 0xF0 to 0xF2 are status codes that sit apart from the command range 0x32 to 0x64.
        /// </summary>
        TestFinished = 0xF0,                                /* Denotes Test has finished, regardless of pass or fail            */
        TestResumed = 0xF1,                                 /* Denotes Test has resumed after a pause state                     */
        PCNotReady = 0xF2,                                  /* Tells Ultrasonic GALMEZA that the PC is not ready                   */
    }
}
