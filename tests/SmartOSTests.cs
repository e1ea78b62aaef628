/*
 * Exercises a SmartOS card through SmartOSKW and, for binary files, a SmartOSK1 that shares the
 * same connection. The constructor connects and formats with the format key, so a test never sees
 * PINs, counters or balances left by another. Results are checked by ISO 7816 status words: 0x63Cx
 * reports x tries left, 0x6982 security status not satisfied, 0x6985 conditions of use not
 * satisfied, and 0x6B00 wrong P1-P2.
 */
using System;
using Jaldelio.NSCAPI;
using Jaldelio.SmartOSAPI;
using Xunit;

namespace Jaldelio.Tests
{
    public class SmartOSTests : CardTests
    {
        private SmartOSKW _os;

        /// <summary>
        /// Each test starts from a freshly formatted card.
        /// </summary>
        public SmartOSTests()
        {
            _os = new SmartOSKW(Connect());
            // If this format fails, later assertions run against an unknown card state.
            Assert.True(_os.Format("0123456789").Success);
        }

        [Fact]
        public void FormatNeedsItsKey()
        {
            Assert.Equal(SmartOS.LIFECYCLE_FORMATTED, _os.GetData(SmartOS.MODE_CARDLIFECYCLE).DATA[0]);
            // A wrong format key is refused and adds one to the format key error counter.
            Assert.Equal(0x6982, _os.Format("9876543210").SW1SW2);
            Assert.Equal(1, _os.GetData(SmartOS.MODE_FORMAT_KEY_ERR_COUNT).DATA[0]);
            _os.ChangeReferenceData(SmartOSKW.USER_PIN, "1111");
            // A correct format clears that counter and resets the changed user PIN to "12345678".
            Assert.True(_os.Format("0123456789").Success);
            Assert.Equal(0, _os.GetData(SmartOS.MODE_FORMAT_KEY_ERR_COUNT).DATA[0]);
            Assert.True(_os.VerifyPIN(SmartOSKW.USER_PIN, "12345678").Success);
        }

        [Fact]
        public void WrongPinsCountUntilTheRightOne()
        {
            Assert.Equal(0x63C2, _os.VerifyPIN(SmartOSKW.USER_PIN, "1234").SW1SW2);
            Assert.Equal(1, _os.GetData(SmartOSKW.MODE_FORMAT_USER_PIN_ERR_COUNT).DATA[0]);
            // User PIN failures leave the admin counter untouched.
            Assert.Equal(0, _os.GetData(SmartOSKW.MODE_FORMAT_ADMIN_PIN_ERR_COUNT).DATA[0]);
            Assert.True(_os.VerifyPIN(SmartOSKW.USER_PIN, "12345678").Success);
            Assert.Equal(0, _os.GetData(SmartOSKW.MODE_FORMAT_USER_PIN_ERR_COUNT).DATA[0]);
        }

        [Fact]
        public void ChangedPinIsPaddedAsVerifyPadsIt()
        {
            Assert.True(_os.ChangeReferenceData(SmartOSKW.ADMIN_PIN, "4321").Success);
            Assert.True(_os.VerifyPIN(SmartOSKW.ADMIN_PIN, "4321").Success);
            // After the change, the old admin PIN fails with two tries left.
            Assert.Equal(0x63C2, _os.VerifyPIN(SmartOSKW.ADMIN_PIN, "12345678").SW1SW2);
        }

        [Fact]
        public void K1WritesPast128BytesInPieces()
        {
            // K1 reuses the card connection already opened and formatted.
            SmartOSK1 k1 = new SmartOSK1(_os.SmartCard);
            byte[] written = new byte[300];
            // Seed 1 gives the same 300 bytes on every run.
            new Random(1).NextBytes(written);
            // P1 and P2 form a 16-bit offset: 0x01F0 is 496, so 200 bytes read from there end at
            // 696, which is 0x02B8, where the second read resumes.
            Assert.True(k1.UpdateBinary(0x01, 0xF0, written).Success);
            byte[] read = new byte[300];
            k1.ReadBinary(0x01, 0xF0, 200).DATA.CopyTo(read, 0);
            k1.ReadBinary(0x02, 0xB8, 100).DATA.CopyTo(read, 200);
            Assert.Equal(written, read);
            // The offset 0x0F80 is refused with wrong P1-P2.
            Assert.Equal(0x6B00, k1.UpdateBinary(0x0F, 0x80, written).SW1SW2);
        }

        [Fact]
        public void KWKeepsOwnerDataAndABalance()
        {
            Assert.True(_os.WriteOwnerData(0x00, 0x10, new byte[] { 1, 2, 3 }).Success);
            // Offset 0x0F is still 0 after formatting, followed by the three bytes written at
            // 0x10.
            Assert.Equal(new byte[] { 0, 1, 2, 3 }, _os.ReadOwnerData(0x00, 0x0F, 4).DATA);
            _os.SetBalance(1000);
            _os.IncreaseBalance(250);
            _os.DecreaseBalance(50);
            // 1000 + 250 - 50 = 1200.
            Assert.Equal(1200, _os.GetBalanceAsLong());
            // Taking 1201 from 1200 is refused, and the balance stays unchanged.
            Assert.Equal(0x6985, _os.DecreaseBalance(1201).SW1SW2);
            Assert.Equal(1200, _os.GetBalanceAsLong());
        }
    }
}
