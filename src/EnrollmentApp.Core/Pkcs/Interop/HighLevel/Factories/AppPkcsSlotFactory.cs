/*
 * Wraps each slot made by an inner factory in an AppPkcsSlot, which also holds the low-level
 * library and its TokenLibrary.
 */
using EnrollmentApp.Core.Pkcs.Interop.LowLevel.Implementation;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Net.Pkcs11Interop.HighLevelAPI.Factories;
using System;

namespace EnrollmentApp.Core.Pkcs.Interop.HighLevel.Factories;

public class AppPkcsSlotFactory : ISlotFactory
{
    private readonly ISlotFactory _slotFactory;

    public AppPkcsSlotFactory(ISlotFactory slotFactory)
    {
        _slotFactory = slotFactory;
    }

    public ISlot Create(Pkcs11InteropFactories factories, LowLevelPkcs11Library pkcs11Library, ulong slotId)
    {
        // A library that does not implement ILowLevelPkcsLibrary throws before the inner factory
        // runs, so no inner slot is created.
        if (pkcs11Library is not ILowLevelPkcsLibrary lowLevelLibrary)
        {
            throw new InvalidOperationException($"{nameof(AppPkcsSlotFactory)} must be used in conjunction with {nameof(AppPkcsLibraryFactory)}");
        }

        return new AppPkcsSlot(_slotFactory.Create(factories, pkcs11Library, slotId), pkcs11Library, lowLevelLibrary.TokenLibrary);
    }
}
