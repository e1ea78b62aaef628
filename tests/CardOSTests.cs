/*
 * Tests CardOS against the virtual card in the first reader. The constructor connects and formats
 * before each test, so files, PINs and tries start fresh. One test checks PIN changes and a
 * chunked 300-byte round trip; the other checks failing status words.
 */
using System;
using Jaldelio.NCardOSAPI;
using Jaldelio.NSCAPI;
using Jaldelio.SmartOSAPI;
using Xunit;

namespace Jaldelio.Tests
{
    public class CardOSTests : CardTests
    {
        private CardOS _os;

        /// <summary>
        /// Each test starts from a freshly formatted card.
        /// </summary>
        public CardOSTests()
        {
            _os = new CardOS(Connect());
            Assert.True(new SmartOS(_os.SmartCard).Format("0123456789").Success);
        }

        [Fact]
        public void FileIsSelectedWrittenAndReadBack()
        {
            Assert.True(_os.SelectFile(0x08, "3F002F01").Success);
            Assert.True(_os.VerifyPIN(1, "12345678").Success);
            Assert.True(_os.ChangeReferenceData(1, "12345678", "2468").Success);
            Assert.True(_os.VerifyPIN(1, "2468").Success);
            Assert.True(_os.ChangeReferenceData(1, "1357").Success);
            Assert.True(_os.VerifyPIN(1, "1357").Success);
            byte[] written = new byte[300];
            new Random(2).NextBytes(written);
            // 300 bytes go as writes of 128, 128 and 44 bytes at 0, 128 and 256, and
            // ReadBinary(300) reads back the same three pieces.
            Assert.True(_os.UpdateBinary(0, 0, written).Success);
            Assert.Equal(written, _os.ReadBinary(300));
            Assert.True(_os.SelectFile(0x08, "3F00").Success);
            // On the virtual card, 3F00 is a new zeroed file, so zeros come back.
            Assert.Equal(new byte[300], _os.ReadBinary(300));
        }

        [Fact]
        public void WrongPinsAndReadsPastTheEndFail()
        {
            // Tries left start at 3: 63C2 here, 63C1 after the wrong old PIN below, and the right
            // PIN restores 3.
            Assert.Equal(0x63C2, _os.VerifyPIN(1, "1234").SW1SW2);
            Assert.Equal(0x63C1, _os.ChangeReferenceData(1, "87654321", "2468").SW1SW2);
            Assert.True(_os.VerifyPIN(1, "12345678").Success);
            // 0x0F80 is 3968: the first piece ends at 4096 and succeeds, and the second runs past
            // the 4096-byte file, so its 6B00 is returned.
            Assert.Equal(0x6B00, _os.UpdateBinary(0x0F, 0x80, new byte[300]).SW1SW2);
            // The last piece, one byte at 4096, fails and throws with 6B00.
            Assert.Equal(0x6B00, Assert.Throws<PCSCException>(() => _os.ReadBinary(4097)).ErrorCode);
        }
    }
}
