/*
 * Hashing helpers that split a byte range into an aligned bulk part and a tail, and rotate 32-bit
 * and 64-bit words left.
 */
namespace System.Security.Cryptography.xxHash
{
    internal static class ByteArrayExtensions
    {
        public static void ForEachSlice(this byte[] data, int startIndex, int count, int sliceSize, Action<byte[], int, int> action, Action<byte[], int, int> remainderAction)
        {
            if (sliceSize <= 0)
                throw new ArgumentOutOfRangeException(nameof(sliceSize));

            if (data == null)
                throw new ArgumentNullException(nameof(data));

            if (action == null)
                throw new ArgumentNullException(nameof(action));

            // The mask equals count modulo sliceSize only when sliceSize is a power of two. With
            // count 37 and sliceSize 16, remainder is 5, so action runs once on 32 bytes and
            // remainderAction gets the last 5.
            int remainder = count & (sliceSize - 1);
            if ((count - remainder) > 0)
            {
                action(data, startIndex, count - remainder);
            }

            if (remainderAction != null && remainder > 0)
            {
                remainderAction(data, startIndex + count - remainder, remainder);
            }

        }

        public static uint RotateLeft(this uint operand, int shiftCount)
        {
            // With a shift of 0, C# also masks operand >> 32 to a shift of 0, so operand comes
            // back unchanged; 0x80000001 rotated by 1 gives 3.
            shiftCount &= 0x1f;

            var rotatedValue = (operand << shiftCount) | (operand >> (32 - shiftCount));

            return rotatedValue;
        }

        public static ulong RotateLeft(this ulong operand, int shiftCount)
        {
            shiftCount &= 0x3f;             

            var rotatedValue = (operand << shiftCount) | (operand >> (64 - shiftCount));

            return rotatedValue;
        }


    }
}
