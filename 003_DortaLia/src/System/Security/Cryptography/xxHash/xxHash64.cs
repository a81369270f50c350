using K4os.Hash.xxHash;

namespace System.Security.Cryptography
{
    /// <summary>
    /// xxHash64 (seed 0) as a HashAlgorithm; the hash is the 64-bit value's bytes, lowest first.
    /// </summary>
    internal class xxHash64 : HashAlgorithm
    {
        private readonly XXH64 state = new XXH64();

        public xxHash64()
        {
            HashSizeValue = 64;
        }

        public static new xxHash64 Create(string algName)
        {
            return new xxHash64();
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
