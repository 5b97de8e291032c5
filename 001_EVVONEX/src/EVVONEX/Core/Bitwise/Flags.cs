namespace EVVONEX.Core.Bitwise
{
    /// <summary>
    /// Tests on bit flags held in plain integers.
    /// </summary>
    public static class Flags
    {
        /// <summary>
        /// True when any of the given flag bits is set in value. Example: Test(0x6, 0x2) is true,
        /// Test(0x6, 0x1) is false.
        /// </summary>
        public static bool Test(int value, int flags)
        {
            return (value & flags) != 0;
        }
    }
}
