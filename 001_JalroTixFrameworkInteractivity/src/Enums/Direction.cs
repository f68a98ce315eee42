using System;

namespace JalroTix.Framework.Interactivity.Enums
{
    /// <summary>
    /// Flags enum: TwoWay is In | Out (3), so a HasFlag(In) test is true for both In and TwoWay.
    /// </summary>
    [Flags]
    public enum Direction
    {
        /// <summary>
        /// Connection input
        /// </summary>
        In = 0x0000001, // <0000 0001>

        /// <summary>
        /// Connection output
        /// </summary>
        Out = 0x0000002, // <0000 0010>

        /// <summary>
        /// Bidirectional connection
        /// </summary>
        TwoWay = In | Out // <0000 0011>
    }
}
