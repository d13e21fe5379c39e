/*
 * Readonly value holding one session, set only through an initializer.
 */
using Net.Pkcs11Interop.HighLevelAPI;

namespace EnrollmentApp.Core.Pkcs.Interop.HighLevel;

public readonly struct ExtendedInitializationContext
{
    public ISession Session { get; init; }
}
