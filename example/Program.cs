/*
 * Runs one pass through the libraries over a single connection. A manager lists the readers, and
 * the card in the first virtual reader is connected. SmartOSK1, SmartOSKW and CardOS then send
 * their commands over that same SmartCard before it is disconnected. The SLE4442 wrapper then
 * works with the second reader, and the manager's context is released last.
 */
using System;
using Jaldelio.NCardOSAPI;
using Jaldelio.NSCAPI;
using Jaldelio.NSLE4442API;
using Jaldelio.SmartOSAPI;

namespace Jaldelio.Example
{
    /// <summary>
    /// Runs a few card commands against the card in "Virtual PCD 00 00" (stubs/start puts one there),
    /// and an SLE4442 in "Virtual PCD 00 01" (through the SLE4442Lib stand-in).
    /// </summary>
    public class Program
    {
        public static void Main()
        {
            SmartCardManager manager = new SmartCardManager();
            Reader reader = manager.Readers.FindByName("Virtual PCD 00 00");
            reader.WaitForSmartCardInserted(10000);
            SmartCard card = reader.Connect();
            // Protocol holds the PC/SC protocol bit, 1 for T=0 and 2 for T=1, so subtracting one
            // gives the T number; the virtual card prints T1.
            Console.WriteLine("ATR " + Convert.ToHexString(card.ATR) + ", protocol T" + (card.Protocol - 1));

            SmartOSK1 k1 = new SmartOSK1(card);
            // The key passed is the virtual card's format key, whose match clears its files and
            // PINs, so the start PIN below is the one in force.
            Console.WriteLine("Format: " + k1.Format("0123456789").SW1SW2.ToString("X4"));
            Console.WriteLine("Verify PIN 1: " + k1.VerifyPIN(SmartOSK1.PIN, "12345678").SW1SW2.ToString("X4"));
            byte[] written = new byte[200];
            new Random().NextBytes(written);
            Console.WriteLine("Write 200 bytes: " + k1.UpdateBinary(0, 0, written).SW1SW2.ToString("X4"));
            byte[] read = k1.ReadBinary(0, 0, 200).DATA;
            Console.WriteLine("Read back " + read.Length + " bytes, the same: " + read.AsSpan().SequenceEqual(written));

            SmartOSKW kw = new SmartOSKW(card);
            kw.SetBalance(1000);
            kw.IncreaseBalance(250);
            Console.WriteLine("Balance after 1000 set and 250 added: " + kw.GetBalanceAsLong());

            CardOS os = new CardOS(card);
            // P1 0x08 selects by path from the master file in ISO 7816-4; SelectFile turns the hex
            // digits into the four bytes 3F 00 2F 01.
            Console.WriteLine("Select 3F002F01: " + os.SelectFile(0x08, "3F002F01").SW1SW2.ToString("X4"));
            // The 11 bytes go at address 0 in one command, and ReadBinary(11) reads exactly those
            // back from the same selected file.
            os.UpdateBinary(0, 0, System.Text.Encoding.ASCII.GetBytes("Hello, card"));
            Console.WriteLine("Read back: " + System.Text.Encoding.ASCII.GetString(os.ReadBinary(11)));
            // Mode 0 is the PC/SC disposition that leaves the card as it is.
            card.Disconnect(0);

            SLE4442 memoryCard = new SLE4442();
            Console.WriteLine("SLE4442 connect: " + memoryCard.Connect(manager.Readers.FindByName("Virtual PCD 00 01")));
            Console.WriteLine("Verify PIN FF FF FF: " + memoryCard.VerifyPIN(new byte[] { 0xFF, 0xFF, 0xFF }));
            Console.WriteLine("Write 3 bytes at 32: " + memoryCard.UpdateMainMemory(new byte[] { 1, 2, 3 }, 32, 3));
            Console.WriteLine("Read back: " + Convert.ToHexString(memoryCard.ReadMainMemory(32, 3)));
            memoryCard.Disconnect();
            manager.Dispose();
        }
    }
}
