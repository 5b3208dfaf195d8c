/*
 * Names three starting values for a CRC, the first being zero.
 */
using System.IO.Ports;

namespace Software
{
    public enum InitialCrcValue
    {
        Zeros,
        NonZero1 = 0xffff,
        NonZero2 = 0x1D0F,
    }
}
