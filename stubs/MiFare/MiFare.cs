// Stand-in for the MiFare card reader library, which is not served: it works over the simulated
// readers, one sub-folder of SMARTCARD_READERS per reader, named as the folder, whose file `uid`
// holds the hex UID of the card on it.
using MiFare.Classic;
using MiFare.Devices;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace MiFare
{
    public static class CardReader
    {
        /// <summary>
        /// The first reader in name order, or null when there is none.
        /// </summary>
        public static Task<SmartCardReader> FindAsync()
        {
            var folder = Environment.GetEnvironmentVariable("SMARTCARD_READERS");
            var readers = Directory.Exists(folder) ? Directory.GetDirectories(folder) : new string[0];
            var first = readers.OrderBy(reader => reader, StringComparer.Ordinal).FirstOrDefault();

            return Task.FromResult(first == null ? null : new SmartCardReader(first));
        }
    }

    public static class FactoryMethods
    {
        public static MiFareCard CreateMiFareCard(SmartCard card)
        {
            return new MiFareCard(card);
        }
    }
}

namespace MiFare.Classic
{
    public class MiFareCard : IDisposable
    {
        readonly SmartCard _card;

        internal MiFareCard(SmartCard card)
        {
            _card = card;
        }

        public Task<byte[]> GetUid()
        {
            var hex = File.ReadAllText(Path.Combine(_card.Folder, "uid")).Trim();

            return Task.FromResult(Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray());
        }

        public void Dispose()
        {
        }
    }
}

namespace MiFare.Devices
{
    public class SmartCard
    {
        internal SmartCard(string folder)
        {
            Folder = folder;
        }

        internal string Folder { get; }
    }

    public class CardAddedEventArgs : EventArgs
    {
        internal CardAddedEventArgs(SmartCard card)
        {
            SmartCard = card;
        }

        public SmartCard SmartCard { get; }
    }

    public class CardRemovedEventArgs : EventArgs
    {
    }

    /// <summary>
    /// Watches its folder until it is disposed, as a device does: the `uid` file appearing is a
    /// card added, its going a card removed.
    /// </summary>
    public class SmartCardReader : IDisposable
    {
        readonly string _folder;
        volatile bool _disposed;

        internal SmartCardReader(string folder)
        {
            _folder = folder;
            Name = Path.GetFileName(folder);
            new Thread(Watch) { IsBackground = true }.Start();
        }

        public string Name { get; }

        public event EventHandler<CardAddedEventArgs> CardAdded;

        public event EventHandler<CardRemovedEventArgs> CardRemoved;

        void Watch()
        {
            var cardPresent = false;
            while (!_disposed)
            {
                Thread.Sleep(200);
                if (File.Exists(Path.Combine(_folder, "uid")) == cardPresent)
                {
                    continue;
                }

                cardPresent = !cardPresent;
                if (cardPresent)
                {
                    CardAdded?.Invoke(this, new CardAddedEventArgs(new SmartCard(_folder)));
                }
                else
                {
                    CardRemoved?.Invoke(this, new CardRemovedEventArgs());
                }
            }
        }

        public void Dispose()
        {
            _disposed = true;
        }
    }
}
