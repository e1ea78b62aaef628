/*
 * Exercises an SLE4442 memory-card wrapper against the reader found by name: writing and reading
 * main memory, counting PIN tries, changing the PIN, protecting single bytes, and reading past the
 * end. xUnit builds a new class instance for each test, so the constructor connects a fresh
 * SLE4442 object every time and each test disconnects at its end.
 */
using System;
using Jaldelio.NSCAPI;
using Jaldelio.NSLE4442API;
using Xunit;

namespace Jaldelio.Tests
{
    /// <summary>
    /// The SLE4442Lib stand-in keeps one card for the whole run: each test leaves its PIN as it
    /// was delivered.
    /// </summary>
    public class SLE4442Tests : CardTests
    {
        private static readonly byte[] DeliveredPin = { 0xFF, 0xFF, 0xFF };
        private SLE4442 _card = new SLE4442();

        public SLE4442Tests()
        {
            // Connect returns 0 on success; the reader list comes from the base class's _manager.
            Assert.Equal(0, _card.Connect(_manager.Readers.FindByName("Virtual PCD 00 01")));
        }

        [Fact]
        public void MainMemoryIsWrittenAndReadBack()
        {
            Assert.Equal(0, _card.VerifyPIN(DeliveredPin));
            Assert.Equal(0, _card.UpdateMainMemory(new byte[] { 1, 2, 3, 4 }, 100, 4));
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, _card.ReadMainMemory(100, 4));
            Assert.Equal(0, _card.Disconnect());
        }

        [Fact]
        public void PinTriesAreCountedAndThePinChanges()
        {
            Assert.NotEqual(0, _card.VerifyPIN(new byte[] { 1, 2, 3 }));
            Assert.Equal(2, _card.GetPINRetryCounter());
            // Changing the PIN is refused while the last verify failed, even when the old PIN
            // given is the delivered one.
            Assert.NotEqual(0, _card.ChangePIN(DeliveredPin, new byte[] { 1, 2, 3 }));
            Assert.Equal(0, _card.VerifyPIN(DeliveredPin));
            Assert.Equal(3, _card.GetPINRetryCounter());
            Assert.Equal(0, _card.ChangePIN(DeliveredPin, new byte[] { 1, 2, 3 }));
            Assert.Equal(0, _card.VerifyPIN(new byte[] { 1, 2, 3 }));
            Assert.Equal(0, _card.ChangePIN(new byte[] { 1, 2, 3 }, DeliveredPin));
            _card.Disconnect();
        }

        [Fact]
        public void WritesNeedThePinAndAnUnprotectedByte()
        {
            // Before any successful VerifyPIN, writes are refused.
            Assert.NotEqual(0, _card.UpdateMainMemory(new byte[] { 0x5A }, 5, 1));
            Assert.Equal(0, _card.VerifyPIN(DeliveredPin));
            Assert.Equal(0, _card.UpdateMainMemory(new byte[] { 0x5A }, 5, 1));
            // Protection bit 1 means writable: addresses 5 and 6 both start unprotected.
            Assert.Equal(new byte[] { 1, 1 }, _card.ReadProtectionMemoryBits(5, 2));
            Assert.Equal(0, _card.WriteProtectionMemoryBits(new byte[] { 0x5A, 0x00 }, 5, 2));
            Assert.Equal(new byte[] { 0, 1 }, _card.ReadProtectionMemoryBits(5, 2));
            Assert.NotEqual(0, _card.UpdateMainMemory(new byte[] { 0x11 }, 5, 1));
            Assert.Equal(0, _card.UpdateMainMemory(new byte[] { 0x11 }, 6, 1));
            // The refused write left byte 5 holding 0x5A.
            Assert.Equal(0x5A, _card.ReadMainMemory(5, 1)[0]);
            _card.Disconnect();
        }

        /// <summary>
        /// Offset 250 with length 7 covers addresses 250 through 256, one byte past the 256-byte
        /// main memory, so the read throws instead of returning a short array.
        /// </summary>
        [Fact]
        public void ReadPastTheEndThrowsTheCode()
        {
            // 7 is the stand-in's code for out of range.
            Assert.Equal(7, Assert.Throws<PCSCException>(() => _card.ReadMainMemory(250, 7)).ErrorCode);
            _card.Disconnect();
        }
    }
}
