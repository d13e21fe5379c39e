/*
 * Wraps each session made by an inner factory in an AppPkcsSession, which also holds the low-level
 * library and that library's TokenLibrary.
 */
using EnrollmentApp.Core.Pkcs.Interop.LowLevel.Implementation;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Net.Pkcs11Interop.HighLevelAPI.Factories;
using System;

namespace EnrollmentApp.Core.Pkcs.Interop.HighLevel.Factories;

public class AppPkcsSessionFactory : ISessionFactory
{
    private readonly ISessionFactory _sessionFactory;

    public AppPkcsSessionFactory(ISessionFactory sessionFactory)
    {
        _sessionFactory = sessionFactory;
    }

    public ISession Create(Pkcs11InteropFactories factories, LowLevelPkcs11Library pkcs11Library, ulong sessionId)
    {
        // A library that does not implement ILowLevelPkcsLibrary throws before the inner factory
        // runs, so no inner session is created.
        if (pkcs11Library is not ILowLevelPkcsLibrary lowLevelLibrary)
        {
            throw new InvalidOperationException($"{nameof(AppPkcsSessionFactory)} must be used in conjunction with {nameof(AppPkcsLibraryFactory)}");
        }

        return new AppPkcsSession(_sessionFactory.Create(factories, pkcs11Library, sessionId), pkcs11Library, lowLevelLibrary.TokenLibrary);
    }
}
