/*
 * The CRC-32 under the name the code uses. NuGet's Crc32.NET does the work: its HashAlgorithm gives
 * a big-endian Hash and a static uint Compute(byte[]).
 */
namespace Cyclic.Redundancy.Check
{
    class CRC : Force.Crc32.Crc32Algorithm
    {
    }
}
