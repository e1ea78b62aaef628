/*
 * Declares waiting for a card to be inserted, with or without a timeout, and disposing of the
 * manager.
 */
using System;
using System.Runtime.InteropServices;

namespace Jaldelio.NSCAPI
{
    [Guid("66669E41-C38E-40d8-BCF7-9D355E79C060")]
    public interface ISmartCardManager
    {
        SmartCard WaitForSmartCardInserted();
        SmartCard WaitForSmartCardInserted(Int32 timeout);
        void Dispose();
    }
}
