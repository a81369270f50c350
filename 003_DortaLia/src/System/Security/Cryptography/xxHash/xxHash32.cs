using K4os.Hash.xxHash;

namespace System.Security.Cryptography
{
    /// <summary>
    /// xxHash32 (seed 0) as a HashAlgorithm; the hash is the 32-bit value's bytes, lowest first.
    /// </summary>
    internal class xxHash32 : HashAlgorithm
    {
        private readonly XXH32 state = new XXH32();

        public xxHash32()
        {
            HashSizeValue = 32;
        }

        public static new xxHash32 Create(string algName)
        {
            return new xxHash32();
        }

        public override void Initialize()
        {
            state.Reset();
        }

        protected override void HashCore(byte[] array, int ibStart, int cbSize)
        {
            state.Update(array, ibStart, cbSize);
        }

        protected override byte[] HashFinal()
        {
            return BitConverter.GetBytes(state.Digest());
        }
    }
}
