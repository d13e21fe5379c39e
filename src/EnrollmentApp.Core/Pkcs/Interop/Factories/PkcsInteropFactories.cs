/*
 * Picks the Pkcs11Interop factory implementations that match the native data layout of the running
 * platform and bundles them into one Pkcs11InteropFactories container. Create detects the
 * operating system information once and passes it to a wrapper for each factory slot the caller
 * left null. Each wrapper reads the native unsigned long size and the struct packing size in its
 * constructor and picks one of four library factories, from the 40, 41, 80 or 81 namespaces. After
 * that it forwards every call to that factory unchanged. The choice is fixed at construction, so a
 * wrapper never switches layout later.
 */
using Net.Pkcs11Interop.HighLevelAPI;
using Net.Pkcs11Interop.HighLevelAPI.Factories;
using Net.Pkcs11Interop.HighLevelAPI.MechanismParams;
using Net.Pkcs11Interop.Common;

namespace EnrollmentApp.Core.Pkcs.Interop.Factories;

using Factories40 = Net.Pkcs11Interop.HighLevelAPI40.Factories;
using Factories41 = Net.Pkcs11Interop.HighLevelAPI41.Factories;
using Factories80 = Net.Pkcs11Interop.HighLevelAPI80.Factories;
using Factories81 = Net.Pkcs11Interop.HighLevelAPI81.Factories;
using EnrollmentApp.Core.OS;

/// <summary>
/// Entry point for building a factory container; it keeps no state between calls, so each call
/// builds fresh wrappers.
/// </summary>
public static class PkcsInteropFactories
{
    /// <summary>
    /// Returns a container of seven factories: each one supplied is used as given, and each null
    /// argument is replaced by a wrapper bound to the detected layout. A caller can override a
    /// single factory, for example passing only a session factory, and still get defaults for the
    /// other six. Supplied factories are not checked against the detected layout or against each
    /// other.
    /// </summary>
    public static Pkcs11InteropFactories Create(IPkcs11LibraryFactory? libraryFactory = null,
                                                ISlotFactory? slotFactory = null,
                                                ISessionFactory? sessionFactory = null,
                                                IObjectAttributeFactory? objectAttributeFactory = null,
                                                IObjectHandleFactory? objectHandleFactory = null,
                                                IMechanismFactory? mechanismFactory = null,
                                                IMechanismParamsFactory? mechanismParamsFactory = null)
    {
        // Detection runs on every call, even when all seven factories are supplied. One result is
        // shared by every default wrapper built below, so they all agree on the same layout.
        var information = OSInformation.DetectOperatingSystem();

        // Each null check is independent: supplying one factory never changes how the others are
        // chosen.
        if (libraryFactory is null)
        {
            libraryFactory = new PkcsLibraryFactory(information);
        }

        if (slotFactory is null)
        {
            slotFactory = new PkcsSlotFactory(information);
        }

        if (sessionFactory is null)
        {
            sessionFactory = new PkcsSessionFactory(information);
        }

        if (objectAttributeFactory is null)
        {
            objectAttributeFactory = new PkcsObjectAttributeFactory(information);
        }

        if (objectHandleFactory is null)
        {
            objectHandleFactory = new PkcsObjectHandleFactory(information);
        }

        if (mechanismFactory is null)
        {
            mechanismFactory = new PkcsMechanismFactory(information);
        }

        if (mechanismParamsFactory is null)
        {
            mechanismParamsFactory = new PkcsMechanismParamsFactory(information);
        }

        // The constructor arguments are positional and follow this order: library, slot, session,
        // object attribute, object handle, mechanism, then mechanism params.
        return new Pkcs11InteropFactories(libraryFactory,
                                          slotFactory,
                                          sessionFactory,
                                          objectAttributeFactory,
                                          objectHandleFactory,
                                          mechanismFactory,
                                          mechanismParamsFactory);
    }
}

/// <summary>
/// Library-loading wrapper whose load calls go to the layout-specific library factory picked at
/// construction.
/// </summary>
internal class PkcsLibraryFactory : IPkcs11LibraryFactory
{
    /// <summary>
    /// Assigned exactly once, in the constructor, and read by every load call.
    /// </summary>
    private readonly IPkcs11LibraryFactory _factory;

    /// <summary>
    /// Selection rule shared by every wrapper in this file. A NativeULongSize of 4 picks the 4x
    /// pair and any other size picks the 8x pair. Inside a pair, a StructPackingSize of 0 picks the
    /// x0 factory and any other value picks x1. For example, size 8 with packing 1 yields the 81
    /// factory, and size 4 with packing 0 yields the 40 factory.
    /// </summary>
    public PkcsLibraryFactory(OSInformation information)
    {
        if (information.NativeULongSize == 4)
        {
            if (information.StructPackingSize == 0)
            {
                _factory = new Factories40.Pkcs11LibraryFactory();
            }
            else
            {
                _factory = new Factories41.Pkcs11LibraryFactory();
            }
        }
        else
        {
            // Sizes other than 4 are not rejected here; every one of them falls into this 8-byte
            // branch.
            if (information.StructPackingSize == 0)
            {
                _factory = new Factories80.Pkcs11LibraryFactory();
            }
            else
            {
                _factory = new Factories81.Pkcs11LibraryFactory();
            }
        }
    }

    /// <summary>
    /// The container, path and application type reach the selected factory as given; nothing is
    /// validated or changed on the way.
    /// </summary>
    public IPkcs11Library LoadPkcs11Library(Pkcs11InteropFactories factories, string libraryPath, Net.Pkcs11Interop.Common.AppType appType)
    {
        return _factory.LoadPkcs11Library(factories, libraryPath, appType);
    }

    /// <summary>
    /// Same forwarding as the overload above, with initType passed along too.
    /// </summary>
    public IPkcs11Library LoadPkcs11Library(Pkcs11InteropFactories factories, string libraryPath, Net.Pkcs11Interop.Common.AppType appType, Net.Pkcs11Interop.Common.InitType initType)
    {
        return _factory.LoadPkcs11Library(factories, libraryPath, appType, initType);
    }
}

/// <summary>
/// Mechanism wrapper for the detected layout. The ulong and CKM overloads differ only in how the
/// mechanism type is given, and the parameter can be absent, raw bytes, or a params object.
/// </summary>
internal class PkcsMechanismFactory : IMechanismFactory
{
    private readonly IMechanismFactory _factory;

    /// <summary>
    /// Same size and packing selection as PkcsLibraryFactory.
    /// </summary>
    public PkcsMechanismFactory(OSInformation information)
    {
        if (information.NativeULongSize == 4)
        {
            if (information.StructPackingSize == 0)
            {
                _factory = new Factories40.MechanismFactory();
            }
            else
            {
                _factory = new Factories41.MechanismFactory();
            }
        }
        else
        {
            if (information.StructPackingSize == 0)
            {
                _factory = new Factories80.MechanismFactory();
            }
            else
            {
                _factory = new Factories81.MechanismFactory();
            }
        }
    }

    /// <summary>
    /// Every overload is a direct pass-through with no validation here, so any argument error
    /// surfaces from the selected library factory.
    /// </summary>
    public IMechanism Create(ulong type)
    {
        return _factory.Create(type);
    }

    public IMechanism Create(Net.Pkcs11Interop.Common.CKM type)
    {
        return _factory.Create(type);
    }

    public IMechanism Create(ulong type, byte[] parameter)
    {
        return _factory.Create(type, parameter);
    }

    public IMechanism Create(Net.Pkcs11Interop.Common.CKM type, byte[] parameter)
    {
        return _factory.Create(type, parameter);
    }

    /// <summary>
    /// The params object is passed on as it is, without checking which layout's factory created it.
    /// </summary>
    public IMechanism Create(ulong type, Net.Pkcs11Interop.HighLevelAPI.MechanismParams.IMechanismParams parameter)
    {
        return _factory.Create(type, parameter);
    }

    public IMechanism Create(Net.Pkcs11Interop.Common.CKM type, Net.Pkcs11Interop.HighLevelAPI.MechanismParams.IMechanismParams parameter)
    {
        return _factory.Create(type, parameter);
    }
}

/// <summary>
/// Slot wrapper that builds slot objects for slot IDs, using the detected layout.
/// </summary>
internal class PkcsSlotFactory : ISlotFactory
{
    private readonly ISlotFactory _factory;

    /// <summary>
    /// Same size and packing selection as PkcsLibraryFactory.
    /// </summary>
    public PkcsSlotFactory(OSInformation information)
    {
        if (information.NativeULongSize == 4)
        {
            if (information.StructPackingSize == 0)
            {
                _factory = new Factories40.SlotFactory();
            }
            else
            {
                _factory = new Factories41.SlotFactory();
            }
        }
        else
        {
            if (information.StructPackingSize == 0)
            {
                _factory = new Factories80.SlotFactory();
            }
            else
            {
                _factory = new Factories81.SlotFactory();
            }
        }
    }

    /// <summary>
    /// The container, low-level library and slot ID are forwarded unchanged.
    /// </summary>
    public ISlot Create(Pkcs11InteropFactories factories, LowLevelPkcs11Library pkcs11Library, ulong slotId) => _factory.Create(factories, pkcs11Library, slotId);
}

/// <summary>
/// Session wrapper that builds session objects for session IDs, using the detected layout.
/// </summary>
internal class PkcsSessionFactory : ISessionFactory
{
    private readonly ISessionFactory _factory;

    /// <summary>
    /// Same size and packing selection as PkcsLibraryFactory.
    /// </summary>
    public PkcsSessionFactory(OSInformation information)
    {
        if (information.NativeULongSize == 4)
        {
            if (information.StructPackingSize == 0)
            {
                _factory = new Factories40.SessionFactory();
            }
            else
            {
                _factory = new Factories41.SessionFactory();
            }
        }
        else
        {
            if (information.StructPackingSize == 0)
            {
                _factory = new Factories80.SessionFactory();
            }
            else
            {
                _factory = new Factories81.SessionFactory();
            }
        }
    }

    /// <summary>
    /// The container, low-level library and session ID are forwarded unchanged.
    /// </summary>
    public ISession Create(Pkcs11InteropFactories factories, LowLevelPkcs11Library pkcs11Library, ulong sessionId) => _factory.Create(factories, pkcs11Library, sessionId);
}

/// <summary>
/// Attribute wrapper for the detected layout. Every value type has a pair of overloads: one takes a
/// raw ulong attribute type and the other takes a CKA enum value.
/// </summary>
internal class PkcsObjectAttributeFactory : IObjectAttributeFactory
{
    private readonly IObjectAttributeFactory _factory;

    /// <summary>
    /// Same size and packing selection as PkcsLibraryFactory.
    /// </summary>
    public PkcsObjectAttributeFactory(OSInformation information)
    {
        if (information.NativeULongSize == 4)
        {
            if (information.StructPackingSize == 0)
            {
                _factory = new Factories40.ObjectAttributeFactory();
            }
            else
            {
                _factory = new Factories41.ObjectAttributeFactory();
            }
        }
        else
        {
            if (information.StructPackingSize == 0)
            {
                _factory = new Factories80.ObjectAttributeFactory();
            }
            else
            {
                _factory = new Factories81.ObjectAttributeFactory();
            }
        }
    }

    /// <summary>
    /// Each overload forwards with the same static argument types, so the matching overload of the
    /// inner factory is chosen at compile time.
    /// </summary>
    public IObjectAttribute Create(ulong type) => _factory.Create(type);
    public IObjectAttribute Create(CKA type) => _factory.Create(type);
    public IObjectAttribute Create(ulong type, ulong value) => _factory.Create(type, value);
    public IObjectAttribute Create(CKA type, ulong value) => _factory.Create(type, value);
    /// <summary>
    /// CKC, CKK and CKO values exist only with a CKA type; this wrapper offers no raw ulong form
    /// for them.
    /// </summary>
    public IObjectAttribute Create(CKA type, CKC value) => _factory.Create(type, value);
    public IObjectAttribute Create(CKA type, CKK value) => _factory.Create(type, value);
    public IObjectAttribute Create(CKA type, CKO value) => _factory.Create(type, value);
    public IObjectAttribute Create(ulong type, bool value) => _factory.Create(type, value);
    public IObjectAttribute Create(CKA type, bool value) => _factory.Create(type, value);
    public IObjectAttribute Create(ulong type, string value) => _factory.Create(type, value);
    public IObjectAttribute Create(CKA type, string value) => _factory.Create(type, value);
    public IObjectAttribute Create(ulong type, byte[] value) => _factory.Create(type, value);
    public IObjectAttribute Create(CKA type, byte[] value) => _factory.Create(type, value);
    /// <summary>
    /// DateTime values reach the inner factory as given, with no conversion here.
    /// </summary>
    public IObjectAttribute Create(ulong type, DateTime value) => _factory.Create(type, value);
    public IObjectAttribute Create(CKA type, DateTime value) => _factory.Create(type, value);
    /// <summary>
    /// Nested attribute lists are forwarded as the same list, without rebuilding the inner
    /// attributes.
    /// </summary>
    public IObjectAttribute Create(ulong type, List<IObjectAttribute> value) => _factory.Create(type, value);
    public IObjectAttribute Create(CKA type, List<IObjectAttribute> value) => _factory.Create(type, value);
    public IObjectAttribute Create(ulong type, List<ulong> value) => _factory.Create(type, value);
    public IObjectAttribute Create(CKA type, List<ulong> value) => _factory.Create(type, value);
    public IObjectAttribute Create(ulong type, List<CKM> value) => _factory.Create(type, value);
    public IObjectAttribute Create(CKA type, List<CKM> value) => _factory.Create(type, value);
}

/// <summary>
/// Handle wrapper that builds object handles in the detected layout.
/// </summary>
internal class PkcsObjectHandleFactory : IObjectHandleFactory
{
    private readonly IObjectHandleFactory _factory;

    /// <summary>
    /// Same size and packing selection as PkcsLibraryFactory.
    /// </summary>
    public PkcsObjectHandleFactory(OSInformation information)
    {
        if (information.NativeULongSize == 4)
        {
            if (information.StructPackingSize == 0)
            {
                _factory = new Factories40.ObjectHandleFactory();
            }
            else
            {
                _factory = new Factories41.ObjectHandleFactory();
            }
        }
        else
        {
            if (information.StructPackingSize == 0)
            {
                _factory = new Factories80.ObjectHandleFactory();
            }
            else
            {
                _factory = new Factories81.ObjectHandleFactory();
            }
        }
    }

    /// <summary>
    /// The parameterless overload leaves the handle value to the inner factory, while the other
    /// wraps an existing object ID.
    /// </summary>
    public IObjectHandle Create() => _factory.Create();
    public IObjectHandle Create(ulong objectId) => _factory.Create(objectId);
}

/// <summary>
/// Mechanism-params wrapper for the detected layout. Every method is a one-line pass-through to the
/// selected factory with identical arguments, so new methods on the interface need a matching
/// forward here.
/// </summary>
internal class PkcsMechanismParamsFactory : IMechanismParamsFactory
{
    private readonly IMechanismParamsFactory _factory;

    /// <summary>
    /// Same size and packing selection as PkcsLibraryFactory.
    /// </summary>
    public PkcsMechanismParamsFactory(OSInformation information)
    {
        if (information.NativeULongSize == 4)
        {
            if (information.StructPackingSize == 0)
            {
                _factory = new Factories40.MechanismParamsFactory();
            }
            else
            {
                _factory = new Factories41.MechanismParamsFactory();
            }
        }
        else
        {
            if (information.StructPackingSize == 0)
            {
                _factory = new Factories80.MechanismParamsFactory();
            }
            else
            {
                _factory = new Factories81.MechanismParamsFactory();
            }
        }
    }

    public ICkAesCbcEncryptDataParams CreateCkAesCbcEncryptDataParams(byte[] iv, byte[] data) => _factory.CreateCkAesCbcEncryptDataParams(iv, data);
    public ICkAesCtrParams CreateCkAesCtrParams(ulong counterBits, byte[] cb) => _factory.CreateCkAesCtrParams(counterBits, cb);
    public ICkAriaCbcEncryptDataParams CreateCkAriaCbcEncryptDataParams(byte[] iv, byte[] data) => _factory.CreateCkAriaCbcEncryptDataParams(iv, data);
    public ICkCamelliaCbcEncryptDataParams CreateCkCamelliaCbcEncryptDataParams(byte[] iv, byte[] data) => _factory.CreateCkCamelliaCbcEncryptDataParams(iv, data);
    public ICkCamelliaCtrParams CreateCkCamelliaCtrParams(ulong counterBits, byte[] cb) => _factory.CreateCkCamelliaCtrParams(counterBits, cb);
    public ICkCcmParams CreateCkCcmParams(ulong dataLen, byte[] nonce, byte[] aad, ulong macLen) => _factory.CreateCkCcmParams(dataLen, nonce, aad, macLen);
    /// <summary>
    /// The nullable mechanism arguments are forwarded still nullable, so a null reaches the inner
    /// factory.
    /// </summary>
    public ICkCmsSigParams CreateCkCmsSigParams(IObjectHandle certificateHandle, ulong? signingMechanism, ulong? digestMechanism, string contentType, byte[] requestedAttributes, byte[] requiredAttributes) => _factory.CreateCkCmsSigParams(certificateHandle, signingMechanism, digestMechanism, contentType, requestedAttributes, requiredAttributes);
    public ICkDesCbcEncryptDataParams CreateCkDesCbcEncryptDataParams(byte[] iv, byte[] data) => _factory.CreateCkDesCbcEncryptDataParams(iv, data);
    public ICkDsaParameterGenParam CreateCkDsaParameterGenParam(ulong hash, byte[] seed, ulong index) => _factory.CreateCkDsaParameterGenParam(hash, seed, index);
    public ICkEcdh1DeriveParams CreateCkEcdh1DeriveParams(ulong kdf, byte[] sharedData, byte[] publicData) => _factory.CreateCkEcdh1DeriveParams(kdf, sharedData, publicData);
    public ICkEcdh2DeriveParams CreateCkEcdh2DeriveParams(ulong kdf, byte[] sharedData, byte[] publicData, ulong privateDataLen, IObjectHandle privateData, byte[] publicData2) => _factory.CreateCkEcdh2DeriveParams(kdf, sharedData, publicData, privateDataLen, privateData, publicData2);
    public ICkEcdhAesKeyWrapParams CreateCkEcdhAesKeyWrapParams(ulong aesKeyBits, ulong kdf, byte[] sharedData) => _factory.CreateCkEcdhAesKeyWrapParams(aesKeyBits, kdf, sharedData);
    public ICkEcmqvDeriveParams CreateCkEcmqvDeriveParams(ulong kdf, byte[] sharedData, byte[] publicData, ulong privateDataLen, IObjectHandle privateData, byte[] publicData2, IObjectHandle publicKey) => _factory.CreateCkEcmqvDeriveParams(kdf, sharedData, publicData, privateDataLen, privateData, publicData2, publicKey);
    public ICkExtractParams CreateCkExtractParams(ulong bit) => _factory.CreateCkExtractParams(bit);
    public ICkGcmParams CreateCkGcmParams(byte[] iv, ulong ivBits, byte[] aad, ulong tagBits) => _factory.CreateCkGcmParams(iv, ivBits, aad, tagBits);
    public ICkGostR3410DeriveParams CreateCkGostR3410DeriveParams(ulong kdf, byte[] publicData, byte[] ukm) => _factory.CreateCkGostR3410DeriveParams(kdf, publicData, ukm);
    public ICkGostR3410KeyWrapParams CreateCkGostR3410KeyWrapParams(byte[] wrapOID, byte[] ukm, ulong key) => _factory.CreateCkGostR3410KeyWrapParams(wrapOID, ukm, key);
    public ICkKeaDeriveParams CreateCkKeaDeriveParams(bool isSender, byte[] randomA, byte[] randomB, byte[] publicData) => _factory.CreateCkKeaDeriveParams(isSender, randomA, randomB, publicData);
    public ICkKeyDerivationStringData CreateCkKeyDerivationStringData(byte[] data) => _factory.CreateCkKeyDerivationStringData(data);
    public ICkKeyWrapSetOaepParams CreateCkKeyWrapSetOaepParams(Byte bc, byte[] x) => _factory.CreateCkKeyWrapSetOaepParams(bc, x);
    /// <summary>
    /// The nullable mechanism argument reaches the inner factory still nullable.
    /// </summary>
    public ICkKipParams CreateCkKipParams(ulong? mechanism, IObjectHandle key, byte[] seed) => _factory.CreateCkKipParams(mechanism, key, seed);
    public ICkMacGeneralParams CreateCkMacGeneralParams(ulong macLength) => _factory.CreateCkMacGeneralParams(macLength);
    public ICkOtpParam CreateCkOtpParam(ulong type, byte[] value) => _factory.CreateCkOtpParam(type, value);
    /// <summary>
    /// Takes a list of objects of the kind CreateCkOtpParam returns, so those are built first.
    /// </summary>
    public ICkOtpParams CreateCkOtpParams(List<ICkOtpParam> parameters) => _factory.CreateCkOtpParams(parameters);
    public ICkOtpSignatureInfo CreateCkOtpSignatureInfo(byte[] signature) => _factory.CreateCkOtpSignatureInfo(signature);
    public ICkPbeParams CreateCkPbeParams(byte[] initVector, byte[] password, byte[] salt, ulong iteration) => _factory.CreateCkPbeParams(initVector, password, salt, iteration);
    public ICkPkcs5Pbkd2Params CreateCkPkcs5Pbkd2Params(ulong saltSource, byte[] saltSourceData, ulong iterations, ulong prf, byte[] prfData, byte[] password) => _factory.CreateCkPkcs5Pbkd2Params(saltSource, saltSourceData, iterations, prf, prfData, password);
    public ICkPkcs5Pbkd2Params2 CreateCkPkcs5Pbkd2Params2(ulong saltSource, byte[] saltSourceData, ulong iterations, ulong prf, byte[] prfData, byte[] password) => _factory.CreateCkPkcs5Pbkd2Params2(saltSource, saltSourceData, iterations, prf, prfData, password);
    public ICkRc2CbcParams CreateCkRc2CbcParams(ulong effectiveBits, byte[] iv) => _factory.CreateCkRc2CbcParams(effectiveBits, iv);
    public ICkRc2MacGeneralParams CreateCkRc2MacGeneralParams(ulong effectiveBits, ulong macLength) => _factory.CreateCkRc2MacGeneralParams(effectiveBits, macLength);
    public ICkRc2Params CreateCkRc2Params(ulong effectiveBits) => _factory.CreateCkRc2Params(effectiveBits);
    public ICkRc5CbcParams CreateCkRc5CbcParams(ulong wordsize, ulong rounds, byte[] iv) => _factory.CreateCkRc5CbcParams(wordsize, rounds, iv);
    public ICkRc5MacGeneralParams CreateCkRc5MacGeneralParams(ulong wordsize, ulong rounds, ulong macLength) => _factory.CreateCkRc5MacGeneralParams(wordsize, rounds, macLength);
    public ICkRc5Params CreateCkRc5Params(ulong wordsize, ulong rounds) => _factory.CreateCkRc5Params(wordsize, rounds);
    /// <summary>
    /// oaepParams has the type CreateCkRsaPkcsOaepParams returns, so that object is built before
    /// this one.
    /// </summary>
    public ICkRsaAesKeyWrapParams CreateCkRsaAesKeyWrapParams(ulong aesKeyBits, ICkRsaPkcsOaepParams oaepParams) => _factory.CreateCkRsaAesKeyWrapParams(aesKeyBits, oaepParams);
    public ICkRsaPkcsOaepParams CreateCkRsaPkcsOaepParams(ulong hashAlg, ulong mgf, ulong source, byte[] sourceData) => _factory.CreateCkRsaPkcsOaepParams(hashAlg, mgf, source, sourceData);
    public ICkRsaPkcsPssParams CreateCkRsaPkcsPssParams(ulong hashAlg, ulong mgf, ulong len) => _factory.CreateCkRsaPkcsPssParams(hashAlg, mgf, len);
    public ICkSeedCbcEncryptDataParams CreateCkSeedCbcEncryptDataParams(byte[] iv, byte[] data) => _factory.CreateCkSeedCbcEncryptDataParams(iv, data);
    public ICkSkipjackPrivateWrapParams CreateCkSkipjackPrivateWrapParams(byte[] password, byte[] publicData, byte[] randomA, byte[] primeP, byte[] baseG, byte[] subprimeQ) => _factory.CreateCkSkipjackPrivateWrapParams(password, publicData, randomA, primeP, baseG, subprimeQ);
    public ICkSkipjackRelayxParams CreateCkSkipjackRelayxParams(byte[] oldWrappedX, byte[] oldPassword, byte[] oldPublicData, byte[] oldRandomA, byte[] newPassword, byte[] newPublicData, byte[] newRandomA) => _factory.CreateCkSkipjackRelayxParams(oldWrappedX, oldPassword, oldPublicData, oldRandomA, newPassword, newPublicData, newRandomA);
    /// <summary>
    /// randomInfo has the type CreateCkSsl3RandomData returns. The SSL3 and TLS 1.2 key-material
    /// and master-key methods below, and CreateCkTlsKdfParams, depend on it in the same way.
    /// </summary>
    public ICkSsl3KeyMatParams CreateCkSsl3KeyMatParams(ulong macSizeInBits, ulong keySizeInBits, ulong ivSizeInBits, bool isExport, ICkSsl3RandomData randomInfo) => _factory.CreateCkSsl3KeyMatParams(macSizeInBits, keySizeInBits, ivSizeInBits, isExport, randomInfo);
    public ICkSsl3MasterKeyDeriveParams CreateCkSsl3MasterKeyDeriveParams(ICkSsl3RandomData randomInfo, bool dh) => _factory.CreateCkSsl3MasterKeyDeriveParams(randomInfo, dh);
    public ICkSsl3RandomData CreateCkSsl3RandomData(byte[] clientRandom, byte[] serverRandom) => _factory.CreateCkSsl3RandomData(clientRandom, serverRandom);
    public ICkTls12KeyMatParams CreateCkTls12KeyMatParams(ulong macSizeInBits, ulong keySizeInBits, ulong ivSizeInBits, bool isExport, ICkSsl3RandomData randomInfo, ulong prfHashMechanism) => _factory.CreateCkTls12KeyMatParams(macSizeInBits, keySizeInBits, ivSizeInBits, isExport, randomInfo, prfHashMechanism);
    public ICkTls12MasterKeyDeriveParams CreateCkTls12MasterKeyDeriveParams(ICkSsl3RandomData randomInfo, ulong prfHashMechanism) => _factory.CreateCkTls12MasterKeyDeriveParams(randomInfo, prfHashMechanism);
    public ICkTlsKdfParams CreateCkTlsKdfParams(ulong prfMechanism, byte[] label, ICkSsl3RandomData randomInfo, byte[] contextData) => _factory.CreateCkTlsKdfParams(prfMechanism, label, randomInfo, contextData);
    public ICkTlsMacParams CreateCkTlsMacParams(ulong prfHashMechanism, ulong macLength, ulong serverOrClient) => _factory.CreateCkTlsMacParams(prfHashMechanism, macLength, serverOrClient);
    public ICkTlsPrfParams CreateCkTlsPrfParams(byte[] seed, byte[] label, ulong outputLen) => _factory.CreateCkTlsPrfParams(seed, label, outputLen);
    public ICkVersion CreateCkVersion(Byte major, Byte minor) => _factory.CreateCkVersion(major, minor);
    /// <summary>
    /// randomInfo has the type CreateCkWtlsRandomData returns. CreateCkWtlsMasterKeyDeriveParams
    /// takes it in the same way.
    /// </summary>
    public ICkWtlsKeyMatParams CreateCkWtlsKeyMatParams(ulong digestMechanism, ulong macSizeInBits, ulong keySizeInBits, ulong ivSizeInBits, ulong sequenceNumber, bool isExport, ICkWtlsRandomData randomInfo) => _factory.CreateCkWtlsKeyMatParams(digestMechanism, macSizeInBits, keySizeInBits, ivSizeInBits, sequenceNumber, isExport, randomInfo);
    public ICkWtlsMasterKeyDeriveParams CreateCkWtlsMasterKeyDeriveParams(ulong digestMechanism, ICkWtlsRandomData randomInfo, bool dh) => _factory.CreateCkWtlsMasterKeyDeriveParams(digestMechanism, randomInfo, dh);
    public ICkWtlsPrfParams CreateCkWtlsPrfParams(ulong digestMechanism, byte[] seed, byte[] label, ulong outputLen) => _factory.CreateCkWtlsPrfParams(digestMechanism, seed, label, outputLen);
    public ICkWtlsRandomData CreateCkWtlsRandomData(byte[] clientRandom, byte[] serverRandom) => _factory.CreateCkWtlsRandomData(clientRandom, serverRandom);
    public ICkX942Dh1DeriveParams CreateCkX942Dh1DeriveParams(ulong kdf, byte[] otherInfo, byte[] publicData) => _factory.CreateCkX942Dh1DeriveParams(kdf, otherInfo, publicData);
    /// <summary>
    /// The private-data handle is forwarded as given. The X9.42 MQV method below forwards its
    /// public-key handle the same way.
    /// </summary>
    public ICkX942Dh2DeriveParams CreateCkX942Dh2DeriveParams(ulong kdf, byte[] otherInfo, byte[] publicData, ulong privateDataLen, IObjectHandle privateData, byte[] publicData2) => _factory.CreateCkX942Dh2DeriveParams(kdf, otherInfo, publicData, privateDataLen, privateData, publicData2);
    public ICkX942MqvDeriveParams CreateCkX942MqvDeriveParams(ulong kdf, byte[] otherInfo, byte[] publicData, ulong privateDataLen, IObjectHandle privateData, byte[] publicData2, IObjectHandle publicKey) => _factory.CreateCkX942MqvDeriveParams(kdf, otherInfo, publicData, privateDataLen, privateData, publicData2, publicKey);
}
