namespace GALMEZA.Hardware.StateMachine
{
    /// <summary>
    /// Defines all the parallel signals available on Labview State Machine Template.
    /// </summary>
    public enum SMParallelSignals
    {
        /// <summary>
        /// Insert codes are 0x10 plus the position, so position n maps to 0x10 + n. For example,
        /// position 3 gives 0x13. The codes cover positions 0 to 9 only.
        /// </summary>
        UnitInsertedN0 = 0x10,                              /* Forces the unit in position 0 into test                           */
        UnitInsertedN1 = 0x11,                              /* Forces the unit in position 1 into test                           */
        UnitInsertedN2 = 0x12,                              /* Forces the unit in position 2 into test                           */
        UnitInsertedN3 = 0x13,                              /* Forces the unit in position 3 into test                           */
        UnitInsertedN4 = 0x14,                              /* Forces the unit in position 4 into test                           */
        UnitInsertedN5 = 0x15,                              /* Forces the unit in position 5 into test                           */
        UnitInsertedN6 = 0x16,                              /* Forces the unit in position 6 into test                           */
        UnitInsertedN7 = 0x17,                              /* Forces the unit in position 7 into test                           */
        UnitInsertedN8 = 0x18,                              /* Forces the unit in position 8 into test                           */
        UnitInsertedN9 = 0x19,                              /* Forces the unit in position 9 into test                           */
        /// <summary>
        /// Remove codes are 0x1A plus the position. For example, position 3 gives 0x1D, and
        /// position 9 gives 0x23. The remove block starts right after the insert block ends at
        /// 0x19.
        /// </summary>
        UnitRemovedN0 = 0x1A,                               /* Forces the unit in position undefined 0                           */
        UnitRemovedN1 = 0x1B,                               /* Forces the unit in position undefined 1                           */
        UnitRemovedN2 = 0x1C,                               /* Forces the unit in position undefined 2                           */
        UnitRemovedN3 = 0x1D,                               /* Forces the unit in position undefined 3                           */
        UnitRemovedN4 = 0x1E,                               /* Forces the unit in position undefined 4                           */
        UnitRemovedN5 = 0x1F,                               /* Forces the unit in position undefined 5                           */
        UnitRemovedN6 = 0x20,                               /* Forces the unit in position undefined 6                           */
        UnitRemovedN7 = 0x21,                               /* Forces the unit in position undefined 7                           */
        UnitRemovedN8 = 0x22,                               /* Forces the unit in position undefined 8                           */
        UnitRemovedN9 = 0x23                               /* Forces the unit in position undefined 9                           */


    }
}
