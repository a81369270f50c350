// Stand-in for the PC/SC card-reader library's MIFARE Classic card access (MiFare.Classic): the
// card's UID comes from the "uid" of its entry in the reader description (see CardReader.cs).
using System;
using System.Threading.Tasks;
using MiFare.Devices;
using MiFare.PcSc;

namespace MiFare.Classic
{
    public sealed class MiFareCard : IDisposable
    {
        private SmartCard card;

        internal MiFareCard(SmartCard card)
        {
            this.card = card;
        }

        public Task<byte[]> GetUid()
        {
            var present = Present();
            return Task.FromResult((byte[])present.Uid.Clone());
        }

        public Task<IccDetection> GetCardInfo()
        {
            Present();
            return Task.FromResult(new IccDetection());
        }

        public void Dispose()
        {
            card = null;
        }

        private SmartCard Present()
        {
            var present = card ?? throw new ObjectDisposedException(nameof(MiFareCard));
            present.CheckPresent();
            return present;
        }
    }

    public static class FactoryMethods
    {
        public static MiFareCard CreateMiFareCard(SmartCard card)
        {
            return new MiFareCard(card ?? throw new ArgumentNullException(nameof(card)));
        }
    }
}

namespace MiFare.Classic.Common
{
    /// <summary>
    /// Nothing of this namespace is called; provider.TotpLogon.cs imports it, and a namespace exists in an
    /// assembly only while it holds a type.
    /// </summary>
    internal static class NamespaceHolder
    {
    }
}
