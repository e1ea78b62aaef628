using System;
using Jaldelio.NSCAPI;
using Jaldelio.SmartOSAPI;

// Runs a few card commands against the card in "Virtual PCD 00 00" (stubs/start puts one there).
SmartCardManager manager = new SmartCardManager();
Reader reader = manager.Readers.FindByName("Virtual PCD 00 00");
reader.WaitForSmartCardInserted(10000);
SmartCard card = reader.Connect();
Console.WriteLine("ATR " + Convert.ToHexString(card.ATR) + ", protocol T" + (card.Protocol - 1));

SmartOSK1 k1 = new SmartOSK1(card);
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
card.Disconnect(0);
manager.Dispose();
