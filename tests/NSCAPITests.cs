/*
 * Checks the reader and card layer against the virtual readers. CardTests gives each test its own
 * SmartCardManager, because xUnit makes a new instance per test and calls Dispose after it. Its
 * Connect helper waits for and connects to the card in the first reader. The tests cover finding
 * readers by name, sending commands and control codes, timed waits, and the insertion and removal
 * events seen when a second virtual card process starts and is killed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Jaldelio.NSCAPI;
using Xunit;

// The tests share the stand-in cards, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Jaldelio.Tests
{
    /// <summary>
    /// The tests' own SmartCardManager, released after each test.
    /// </summary>
    public abstract class CardTests : IDisposable
    {
        /// <summary>
        /// A field initializer runs before any subclass constructor, so CardOSTests can call
        /// Connect in its own.
        /// </summary>
        protected SmartCardManager _manager = new SmartCardManager();

        public void Dispose()
        {
            _manager.Dispose();
        }

        /// <summary>
        /// The card that stubs/start puts in "Virtual PCD 00 00".
        /// </summary>
        protected SmartCard Connect()
        {
            Reader reader = _manager.Readers.FindByName("Virtual PCD 00 00");
            Assert.Equal(0, reader.WaitForSmartCardInserted(30000));
            return reader.Connect();
        }
    }

    public class NSCAPITests : CardTests
    {
        [Fact]
        public void ReaderIsFoundByItsNameOnly()
        {
            Assert.Equal("Virtual PCD 00 01", _manager.Readers.FindByName("Virtual PCD 00 01").Name);
            Assert.Null(_manager.Readers.FindByName("Virtual PCD"));
        }

        [Fact]
        public void ConnectedCardAnswersACommand()
        {
            SmartCard card = Connect();
            Assert.Same(card, card.Reader.SmartCard);
            // These are the ATR bytes the virtual card sends to vpcd, and 2 is the T=1 bit in
            // PCSC's constants.
            Assert.Equal(new byte[] { 0x3B, 0x80, 0x01, 0x81 }, card.ATR);
            Assert.Equal(2, card.Protocol);
            Assert.True(card.IsPresent);
            // P2 0x81 asks the virtual card for its 8 random id bytes; it answers all 8 whatever
            // the Le.
            ResponseAPDU response = card.Send(new CommandAPDU(0x00, 0xCA, 0x00, 0x81, 0x7F));
            Assert.True(response.Success);
            Assert.Equal(8, response.DATA.Length);
            // The virtual card does not handle INS 0x99, so it answers 6D00.
            Assert.Equal(0x6D00, card.Send(new CommandAPDU(0x00, 0x99, 0x00, 0x00, 0x00)).SW1SW2);
            Assert.Equal(0, card.Disconnect(0));
        }

        [Fact]
        public void SendControlThrowsTheReadersCode()
        {
            SmartCard card = Connect();
            PCSCException e = Assert.Throws<PCSCException>(() => card.SendControl(0x42000001, new byte[] { 1 }));
            // Check throws with the raw PC/SC result, so ErrorCode is the reader's code unchanged.
            Assert.Equal(unchecked((int)0x8010001F), e.ErrorCode);
        }

        [Fact]
        public void WaitsFindTheCardOrTimeOut()
        {
            // The manager waits over all its readers and connects to the first holding a card; 00
            // 01 is empty here.
            SmartCard card = _manager.WaitForSmartCardInserted(30000);
            Assert.Equal("Virtual PCD 00 00", card.Reader.Name);
            Reader empty = _manager.Readers.FindByName("Virtual PCD 00 01");
            Assert.False(empty.IsSmartCardPresent);
            // 0x8010000A is SCARD_E_TIMEOUT: the empty reader gets no card in 500 ms, and the card
            // in place is not removed.
            Assert.Equal(unchecked((int)0x8010000A), empty.WaitForSmartCardInserted(500));
            Assert.Equal(unchecked((int)0x8010000A), card.WaitForSmartCardRemoved(500));
        }

        [Fact]
        public void EventsFollowACardThatComesAndGoes()
        {
            Reader reader = _manager.Readers.FindByName("Virtual PCD 00 01");
            Reader insertedIn = null;
            int insertions = 0;
            ManualResetEventSlim inserted = new ManualResetEventSlim(), removed = new ManualResetEventSlim();
            _manager.Readers.OnSmartCardInserted += r => { insertedIn = r; Interlocked.Increment(ref insertions); };
            reader.OnSmartCardRemoved += r => removed.Set();
            _manager.Readers.EnableEvents = true;
            // A handler added while events are on, then events off and on: each handler runs once.
            _manager.Readers.OnSmartCardInserted += r => inserted.Set();
            _manager.Readers.EnableEvents = false;
            _manager.Readers.EnableEvents = true;
            // A second virtual card on port 35964 connects to vpcd's second slot, putting a card
            // in Virtual PCD 00 01.
            Process card = Process.Start("dotnet", Path.Combine(AppContext.BaseDirectory, "VirtualCard.dll") + " 35964");
            try
            {
                Assert.True(inserted.Wait(30000));
                Assert.Same(reader, insertedIn);
                Assert.True(reader.IsSmartCardPresent);
            }
            finally
            {
                // Ending the process drops its connection, which the reader sees as a removal;
                // doing it in finally ends the process even when an assertion fails.
                card.Kill();
            }
            Assert.Equal(0, reader.WaitForSmartCardRemoved(30000));
            Assert.True(removed.Wait(5000));
            // Exactly one call shows that turning EnableEvents off and on did not add the first
            // handler twice.
            Assert.Equal(1, insertions);
            _manager.Readers.EnableEvents = false;
        }
    }
}
