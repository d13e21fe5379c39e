/*
 * Drives a PKCS#11 token that is reached through a main slot, an optional digital-signature slot
 * and a general slot that must implement IAppPkcsSlot. It covers key-pair generation, CSR
 * creation, signing, certificate import, export and deletion, PIN checks, PIN retry counters, PIN
 * policies and token initialization. Operations open a fresh session on the slot they need, log in
 * with the caller's PIN where needed, and close the session in a finally block or a using
 * declaration, so no session outlives a call. Most PKCS#11 errors are logged and returned as null,
 * false or a failure result instead of being rethrown. The link-mode flags read from a
 * hardware-feature object steer initialization, PIN-retry lookups and how PIN policies are merged.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using EnrollmentApp.Core.Certificates.Csr;
using EnrollmentApp.Core.Certificates.Models;
using EnrollmentApp.Core.Pkcs.Extensions;
using EnrollmentApp.Core.Pkcs.Interop.HighLevel;
using EnrollmentApp.Core.Pkcs.Objects;
using EnrollmentApp.Core.Pkcs.Objects.Abstractions;
using EnrollmentApp.Core.Pkcs.Settings;
using EnrollmentApp.Core.Pkcs.Vendor;
using Microsoft.Extensions.Logging;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Net.Pkcs11Interop.HighLevelAPI.Factories;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security.Certificates;
using Org.BouncyCastle.X509;
using CKA = Net.Pkcs11Interop.Common.CKA;
using CKK = Net.Pkcs11Interop.Common.CKK;
using CKM = Net.Pkcs11Interop.Common.CKM;
using CKO = Net.Pkcs11Interop.Common.CKO;
using CKU = Net.Pkcs11Interop.Common.CKU;

namespace EnrollmentApp.Core.Pkcs;

public class AppPkcsTokenDevice
{
    /// <summary>
    /// Optional second slot for digital-signature operations. When it is null, SignatureSlot falls
    /// back to Slot and CanDoDigitalSignatureLogin reports false.
    /// </summary>
    private readonly ISlot? _signatureSlot;
    protected ISlot Slot { get; }
    /// <summary>
    /// Every signature-related call (CSR, signing, certificate listing and export) goes through
    /// this, so on a single-slot device they all hit the main slot.
    /// </summary>
    protected ISlot SignatureSlot => _signatureSlot ?? Slot;
    protected IAppPkcsSlot GeneralSlot { get; }
    protected PkcsDeviceOptions Options { get; }
    protected ILogger<AppPkcsTokenDevice>? Logger { get; }
    /// <summary>
    /// Attribute and mechanism factories are taken from the main slot and are also used to build
    /// templates for sessions on the other two slots.
    /// </summary>
    protected Pkcs11InteropFactories Factories => Slot.Factories;
    /// <summary>
    /// Snapshot of the main slot's token info. It is read in the constructor and is refreshed only
    /// by ReloadTokenInfo, so TokenName and SerialNumber can lag behind the token until a reload.
    /// </summary>
    protected ITokenInfo TokenInfo { get; set; }

    public required string Name { get; init; }
    public string? TokenName => TokenInfo.Label;
    public string? SerialNumber => TokenInfo.SerialNumber;
    /// <summary>
    /// Stays null until IsInitializedAsync or one of the InitializeAsync overloads assigns it.
    /// </summary>
    public bool? IsInitialized { get; protected set; }
    public bool CanDoDigitalSignatureLogin => _signatureSlot is not null;

    private const CKK RsaKeyType = CKK.CKK_RSA;
    private const CKK EcDsaKeyType = CKK.CKK_EC;

    /// <summary>
    /// Indexing this with a KeyPairType that has no entry throws KeyNotFoundException.
    /// GenerateTokenKeyPairAsync catches that with its general catch and returns null.
    /// </summary>
    protected IReadOnlyDictionary<KeyPairType, CKM> KeyGenerationMechanismMapping = new Dictionary<KeyPairType, CKM>
    {
        { KeyPairType.RSA, CKM.CKM_RSA_PKCS_KEY_PAIR_GEN },
        { KeyPairType.ECDSA, CKM.CKM_EC_KEY_PAIR_GEN },
    };

    /// <summary>
    /// Both mechanisms hash with SHA-512 on the token before signing, so SignAsync and the CSR
    /// creator pass the raw message rather than a precomputed digest.
    /// </summary>
    protected IReadOnlyDictionary<KeyPairType, CKM> SigningMechanismMapping = new Dictionary<KeyPairType, CKM>
    {
        { KeyPairType.RSA, CKM.CKM_SHA512_RSA_PKCS },
        { KeyPairType.ECDSA, CKM.CKM_ECDSA_SHA512 }
    };
    
    protected IReadOnlyDictionary<KeyPairType, CKK> KeyTypeMapping = new Dictionary<KeyPairType, CKK>
    {
        { KeyPairType.RSA, RsaKeyType },
        { KeyPairType.ECDSA, EcDsaKeyType }
    };
    
    public AppPkcsTokenDevice(ISlot slot,
        ISlot? signatureSlot,
        ISlot generalSlot,
        PkcsDeviceOptions options,
        ILogger<AppPkcsTokenDevice>? logger = null)
    {
        // signatureSlot is deliberately not checked because null means the device has no separate
        // signature slot.
        ArgumentNullException.ThrowIfNull(slot);
        ArgumentNullException.ThrowIfNull(generalSlot);
        ArgumentNullException.ThrowIfNull(options);
        
        Slot = slot;
        _signatureSlot = signatureSlot;
        // Direct cast, so a general slot that does not implement IAppPkcsSlot makes the
        // constructor throw InvalidCastException.
        GeneralSlot = (IAppPkcsSlot)generalSlot;
        Options = options;
        Logger = logger;
        // Token info is loaded eagerly so TokenName and SerialNumber are usable right after
        // construction. A failing GetTokenInfo call throws out of the constructor.
        ReloadTokenInfo();
    }

    /// <summary>
    /// MemberNotNull lets the constructor satisfy the non-nullable TokenInfo through this call.
    /// </summary>
    [MemberNotNull(nameof(TokenInfo))]
    protected void ReloadTokenInfo()
    {
        TokenInfo = Slot.GetTokenInfo();
    }

    /// <summary>
    /// Only RSA and ECDSA are mapped. Any other enum value throws ArgumentException, which aborts
    /// template building in the key-generation methods.
    /// </summary>
    protected static CKK GetKeyType(KeyPairType keyType) => keyType switch
    {
        KeyPairType.RSA => CKK.CKK_RSA,
        KeyPairType.ECDSA => CKK.CKK_EC,
        _ => throw new ArgumentException(null, nameof(keyType))
    };

    /// <summary>
    /// Every generated key carries the same label from options, so it is the random CKA_ID passed
    /// in that tells key pairs apart. CKA_TOKEN true stores the objects persistently instead of as
    /// session objects.
    /// </summary>
    protected List<IObjectAttribute> GetCommonKeyAttributes(byte[] keyId) => new()
    {
        Factories.ObjectAttributeFactory.Create(CKA.CKA_LABEL, Options.KeyLabel),
        Factories.ObjectAttributeFactory.Create(CKA.CKA_TOKEN, true),
        Factories.ObjectAttributeFactory.Create(CKA.CKA_ID, keyId)
    };

    /// <summary>
    /// The private key is restricted to signing: CKA_DECRYPT and CKA_UNWRAP are explicitly false.
    /// CKA_PRIVATE true means it is only reachable after a login.
    /// </summary>
    protected List<IObjectAttribute> GetPrivateKeyAttributes(byte[] keyId, KeyPairType keyPairType)
    {
        var factory = Factories.ObjectAttributeFactory;

        var attributes = GetCommonKeyAttributes(keyId);
        attributes.Add(factory.Create(CKA.CKA_KEY_TYPE, GetKeyType(keyPairType)));
        attributes.Add(factory.Create(CKA.CKA_PRIVATE, true));
        attributes.Add(factory.Create(CKA.CKA_SIGN, true));
        attributes.Add(factory.Create(CKA.CKA_DECRYPT, false));
        attributes.Add(factory.Create(CKA.CKA_UNWRAP, false));

        return attributes;
    }
    
    /// <summary>
    /// Generation parameters travel in the public template. RSA keys are 4096-bit with public
    /// exponent 65537 (bytes 01 00 01), and EC keys use the named curve P-256, given as its
    /// DER-encoded object identifier.
    /// </summary>
    protected List<IObjectAttribute> GetPublicKeyAttributes(byte[] keyId, KeyPairType keyPairType)
    {
        var factory = Factories.ObjectAttributeFactory;
        var attributes = GetCommonKeyAttributes(keyId);
        attributes.Add(factory.Create(CKA.CKA_VERIFY, true));
        attributes.Add(factory.Create(CKA.CKA_ENCRYPT, false));
        attributes.Add(factory.Create(CKA.CKA_WRAP, false));

        var keyType = GetKeyType(keyPairType);
        attributes.Add(factory.Create(CKA.CKA_KEY_TYPE, keyType));
        if (keyType == CKK.CKK_RSA)
        {
            // The value is passed as ulong because CKA_MODULUS_BITS is a CK_ULONG attribute, so
            // the factory encodes it as a native unsigned long.
            attributes.Add(factory.Create(CKA.CKA_MODULUS_BITS, 4096ul));
            attributes.Add(factory.Create(CKA.CKA_PUBLIC_EXPONENT, new byte[] { 1, 0, 1 }));
        }
        else if (keyType == CKK.CKK_EC)
        {
            attributes.Add(factory.Create(CKA.CKA_EC_PARAMS, X9ObjectIdentifiers.Prime256v1.GetEncoded()));
        }

        return attributes;
    }

    /// <summary>
    /// Matches certificates by class and CKA_ID. It returns a handle only when exactly one object
    /// matches; zero or several matches both give null.
    /// </summary>
    protected IObjectHandle? FindCertificateObject(ISession session, byte[] id)
    {
        var factory = Factories.ObjectAttributeFactory;
        var attributes = new List<IObjectAttribute>(2)
        {
            factory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE),
            factory.Create(CKA.CKA_ID, id)
        };
        var certificateHandle = session.FindAllObjects(attributes);
        return certificateHandle?.Count == 1 ? certificateHandle[0] : null;
    }

    /// <summary>
    /// Returns null rather than an empty list when the token holds no visible certificates, and
    /// callers test for null.
    /// </summary>
    protected IList<IObjectHandle>? FindCertificateObjects(ISession session)
    {
        var factory = Factories.ObjectAttributeFactory;
        var attributes = new List<IObjectAttribute>(1)
        {
            factory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE)
        };
        var certificateHandle = session.FindAllObjects(attributes);
        return certificateHandle?.Count > 0 ? certificateHandle : null;
    }

    /// <summary>
    /// Finds the public and private key objects that belong to a certificate's RSA public key by
    /// matching modulus and exponent. Both key objects carry these attributes. The modulus uses the
    /// unsigned encoding, while the exponent uses BigInteger.ToByteArray; for 65537 both give 01 00
    /// 01 because the top bit is clear. EC keys are not searched and yield null.
    /// </summary>
    protected TokenKeyPair? FindKeyPair(ISession session, AsymmetricKeyParameter keyParameter)
    {
        var factory = Factories.ObjectAttributeFactory;
        
        List<IObjectAttribute>? attributes = null;
        switch (keyParameter)
        {
            case RsaKeyParameters keyParameters:
                attributes = new List<IObjectAttribute>(3)
                {
                    factory.Create(CKA.CKA_KEY_TYPE, CKK.CKK_RSA),
                    factory.Create(CKA.CKA_MODULUS, keyParameters.Modulus.ToByteArrayUnsigned()),
                    factory.Create(CKA.CKA_PUBLIC_EXPONENT, keyParameters.Exponent.ToByteArray())
                };
                break;
            case ECKeyParameters:
                return null;
        }
        var handles = session.FindAllObjects(attributes);
        // A clean pair is exactly two objects. Zero, one or three or more matches are all treated
        // as not found.
        if (handles is not { Count: 2 }) return null;

        // If any of the two isn't in the list - the list contains wrong objects. Public and private are only part of this list
        IObjectHandle? publicKeyHandle = null;
        IObjectHandle? privateKeyHandle = null;
        foreach (var handle in handles)
        {
            // The class is read per handle to tell which match is the public key and which is the
            // private key.
            var keyClass = (CKO)GetAttribute(session, CKA.CKA_CLASS, handle)
                .GetValueAsUlong();

            switch (keyClass)
            {
                case CKO.CKO_PUBLIC_KEY:
                    publicKeyHandle = handle;
                    break;
                case CKO.CKO_PRIVATE_KEY:
                    privateKeyHandle = handle;
                    break;
                default:
                    return null;
            }
        }

        return new TokenKeyPair
        {
            PublicKey = publicKeyHandle!,
            PrivateKey = privateKeyHandle!
        };
    }

    /// <summary>
    /// Requests a single attribute and returns the first element of the result, so the caller gets
    /// the attribute object even if the token reports it as unavailable.
    /// </summary>
    protected static IObjectAttribute GetAttribute(ISession session, CKA type, IObjectHandle handle) =>
        session.GetAttributeValue(handle, new List<CKA>() { type })[0];

    /// <summary>
    /// Calls the vendor role-link repair for the SO role on the general slot. puk and newPuk are
    /// null when only the SO link needs repair. PKCS#11 errors are logged and give false. Other
    /// exceptions, such as a failed cast of the session, leave the method.
    /// </summary>
    protected bool RepairRoleLink(string soPin, string newSoPin, string? puk, string? newPuk)
    {
        IAppPkcsSession? session = null;
        try
        {
            session = (IAppPkcsSession)GeneralSlot.OpenSession(SessionType.ReadWrite);
            session.RepairRoleLink(CKU.CKU_SO, soPin, newSoPin, puk, newPuk);
            return true;
        }
        catch (Pkcs11Exception e)
        {
            Logger?.LogError(e, "Failed to repair role link");
            return false;
        }
        finally
        {
            session?.CloseSession();
            session?.Dispose();
        }
    }
    
    /// <summary>
    /// Resets the user PIN by logging in as SO on the general slot and calling InitPin. That sets
    /// the user PIN without needing the old one.
    /// </summary>
    protected bool ResetUserPin(string soPin, string newPin)
    {
        ISession? session = null;
        try
        {
            session = GeneralSlot.OpenSession(SessionType.ReadWrite);
            session.Login(CKU.CKU_SO, soPin);
            session.InitPin(newPin);
            return true;
        }
        catch (Pkcs11Exception e)
        {
            Logger?.LogError(e, "Failed to reset user PIN");
            return false;
        }
        finally
        {
            session?.LogoutAndRelease();
        }
    }

    /// <summary>
    /// Acts on the broken flags only. AdminBroken takes precedence. With StateLinked, it repairs
    /// the SO link without a PUK. With StateRemoving, it refuses when initWithLinkMode is set;
    /// otherwise it repairs with PUK and new PUK. With neither state flag, nothing is done.
    /// UserBroken without AdminBroken resets the user PIN. Returns true when nothing failed,
    /// including when no repair was attempted.
    /// </summary>
    protected bool RepairLinkMode(LinkModeFlags linkModeState,
        bool initWithLinkMode,
        string soPin,
        string newSoPin,
        string newPassword,
        string newPin,
        string puk,
        string newPuk)
    {
        if (linkModeState.HasFlag(LinkModeFlags.AdminBroken))
        {
            if (linkModeState.HasFlag(LinkModeFlags.StateLinked))
            {
                if (!RepairRoleLink(soPin, newSoPin, null, null))
                    return false;
            }
            else if (linkModeState.HasFlag(LinkModeFlags.StateRemoving))
            {
                if (initWithLinkMode)
                {
                    // Why would this happen? If we started the initialization process in linked mode, it shouldn't proceed if the device doesn't support it
                    Logger?.LogError("Link mode is broken in unexpected way: {Flag}",
                        LinkModeFlags.StateRemoving);
                    return false;
                }

                if (!RepairRoleLink(soPin, newSoPin, puk, newPuk))
                    return false;
            }
        }
        else if (linkModeState.HasFlag(LinkModeFlags.UserBroken))
        {
            // In link-mode initialization the user PIN becomes the token password; otherwise it
            // becomes the separate new PIN.
            var pin = initWithLinkMode ? newPassword : newPin;
            if (!ResetUserPin(soPin, pin))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Verifies a PIN by attempting a real login: success means correct, and any Pkcs11Exception is
    /// reported as wrong, whatever its cause. Token and Admin go to the main slot as user and SO.
    /// The signature PIN and PUK go to SignatureSlot as user and SO, which is the main slot when
    /// there is no signature slot.
    /// </summary>
    public bool CheckPin(TokenPinRole role, string pin)
    {
        if (!Enum.IsDefined(role))
            throw new ArgumentException("Value not defined for TokenPinRole", nameof(role));

        // Note: This can lead to undesired behavior if we don't have a compatibility check mode
        //       This should only be used in legacy apps like LunaCSi. The frontend should check
        //       the linkmode support and only use a linked pin reset. This will ensure that users
        //       always stay in the refresh interval of legacy/linkmode links.
        var pkcs11Role = role switch
        {
            TokenPinRole.Token => CKU.CKU_USER,
            TokenPinRole.Admin => CKU.CKU_SO,
            TokenPinRole.DigitalSignaturePIN => CKU.CKU_USER,
            TokenPinRole.DigitalSignaturePUK => CKU.CKU_SO,
            _ => throw new ArgumentException("Unknown role", nameof(role))
        };
        
        var slot = role switch
        {
            TokenPinRole.Token => Slot,
            TokenPinRole.Admin => Slot,
            TokenPinRole.DigitalSignaturePIN => SignatureSlot,
            TokenPinRole.DigitalSignaturePUK => SignatureSlot,
            _ => throw new ArgumentException("Unknown role", nameof(role))
        };
        
        try
        {
            // The using declaration disposes the session even when Login throws, so a wrong PIN
            // does not leak a session.
            using var session = slot.OpenSession(SessionType.ReadWrite);
            session.Login(pkcs11Role, pin);
            session.LogoutAndRelease();
            Logger?.LogInformation("Pin check: correct");
            return true;
        }
        catch (Pkcs11Exception e)
        {
            Logger?.LogInformation(e, "Pin check: wrong");
            return false;
        }
    }
    
    /// <summary>
    /// Reads the link-mode flags from the first hardware-feature object of vendor type TOKEN_OBJECT
    /// on the general slot and casts the raw ulong to LinkModeFlags. It returns null when the
    /// object is missing, the attribute is missing, or a PKCS#11 error occurs. Callers treat null
    /// as an unknown state.
    /// </summary>
    public LinkModeFlags? GetLinkModeState()
    {
        try
        {
            using var session = GeneralSlot.OpenSession(SessionType.ReadOnly);
            var factory = Factories.ObjectAttributeFactory;
            var filter = new List<IObjectAttribute>(2)
            {
                factory.Create(CKA.CKA_CLASS, CKO.CKO_HW_FEATURE),
                factory.Create(CKA.CKA_HW_FEATURE_TYPE, ETCKH.TOKEN_OBJECT),
            };
            // If several objects match, only the first is used.
            var objectHandle = session.FindAllObjects(filter)?.FirstOrDefault();

            if (objectHandle is null)
            {
                Logger?.LogError("Could not find token object");
                return null;
            }
            
            var attributeList = new List<ulong>(1)
            {
                ETCKA.ETCKA_IDP_CC_LINK
            };
            var linkFlagsAttribute = session.GetAttributeValue(objectHandle, attributeList)?.FirstOrDefault();

            if (linkFlagsAttribute is null)
            {
                Logger?.LogInformation("Token object does not contain link mode attribute");
                return null;
            }
            
            return (LinkModeFlags)linkFlagsAttribute.GetValueAsUlong();
        }
        catch (Pkcs11Exception e)
        {
            Logger?.LogError(e, "Failed to query link mode state");
            return null;
        }
    }

    /// <summary>
    /// Runs synchronously and wraps the result in a completed Task. It logs in as user on the main
    /// slot and draws a 20-byte random CKA_ID from the token, which both templates share, so the
    /// two keys can later be found together. Any exception, including an unmapped key type, is
    /// logged and gives null.
    /// </summary>
    public Task<TokenKeyPair?> GenerateTokenKeyPairAsync(string tokenPin, KeyPairType keyPairType)
    {
        ArgumentException.ThrowIfNullOrEmpty(tokenPin);
        if (!Enum.IsDefined(keyPairType))
            throw new ArgumentException("Invalid value for 'keyPairType'", nameof(keyPairType));

        ISession? session = null;
        try
        {
            session = Slot.OpenSession(SessionType.ReadWrite);
            session.Login(CKU.CKU_USER, tokenPin);
            using var mechanism = Factories.MechanismFactory.Create(KeyGenerationMechanismMapping[keyPairType]);
            var keyId = session.GenerateRandom(20);
            session.GenerateKeyPair(mechanism,
                GetPublicKeyAttributes(keyId, keyPairType), GetPrivateKeyAttributes(keyId, keyPairType),
                out var publicKeyHandle, out var privateKeyHandle);
            
            // The return value is computed before the finally block runs, so logout happens after
            // the key pair has been captured.
            return Task.FromResult<TokenKeyPair?>(new TokenKeyPair
            {
                Type = keyPairType,
                PublicKey = publicKeyHandle,
                PrivateKey = privateKeyHandle
            });
        }
        catch (Exception e)
        {
            Logger?.LogError(e, "Failed to generate key pair");
        }
        finally
        {
            session?.LogoutAndRelease();
        }

        return Task.FromResult<TokenKeyPair?>(null);
    }

    /// <summary>
    /// Signs the CSR on the signature slot after a user login. The session is read-only because
    /// signing creates no objects. CsrCreator receives the open session, the SHA-512 mechanism for
    /// the key type and the key-pair handles. Any exception is logged and gives null instead of a
    /// PEM string.
    /// </summary>
    public Task<string?> GenerateCsrPemAsync(string pin, CsrProperties csrProperties, TokenKeyPair keyPair)
    {
        ArgumentException.ThrowIfNullOrEmpty(pin);
        ArgumentNullException.ThrowIfNull(csrProperties);
        ArgumentNullException.ThrowIfNull(keyPair);
        
        ISession? session = null;
        try
        {
            session = SignatureSlot.OpenSession(SessionType.ReadOnly);
            session.Login(CKU.CKU_USER, pin);
            using var mechanism = Factories.MechanismFactory.Create(SigningMechanismMapping[keyPair.Type]);
            var csrCreator = new CsrCreator(session, mechanism, keyPair);
            var csr = csrCreator.GenerateCsr(csrProperties);
            return Task.FromResult<string?>(csr);
        }
        catch (Exception e)
        {
            Logger?.LogError(e, "Failed to generate CSR");
            return Task.FromResult<string?>(null);
        }
        finally
        {
            session?.LogoutAndRelease();
        }
    }

    /// <summary>
    /// Lists certificates on the signature slot without logging in, so only objects readable
    /// without a login are returned. Each CKA_VALUE is wrapped in a CertificateObject to obtain the
    /// certificate, its Id and its common name. Only Pkcs11Exception is caught here; other
    /// exceptions thrown while building entries propagate.
    /// </summary>
    public Task<IList<CertificateInfo>?> GetCertificatesAsync()
    {
        ISession? session = null;
        try
        {
            session = SignatureSlot.OpenSession(SessionType.ReadOnly);

            var certificateHandles = FindCertificateObjects(session);
            if (certificateHandles == null)
                return Task.FromResult<IList<CertificateInfo>?>(null);
            
            var certificateInfos = new List<CertificateInfo>(certificateHandles.Count);
            foreach (var handle in certificateHandles)
            {
                var certificateValue = GetAttribute(session, CKA.CKA_VALUE, handle);
                var certificateObject = new CertificateObject(certificateValue, Factories.ObjectAttributeFactory);

                certificateInfos.Add(new CertificateInfo
                {
                    Certificate = certificateObject.Certificate,
                    Id = certificateObject.Id,
                    CommonName = certificateObject.CommonName
                });
            }
            return Task.FromResult<IList<CertificateInfo>?>(certificateInfos);
        }
        catch (Pkcs11Exception e)
        {
            Logger?.LogError(e, "Could not retrieve certificates");
            return Task.FromResult<IList<CertificateInfo>?>(null);
        }
        finally
        {
            session?.CloseSession();
            session?.Dispose();
        }
    }
    
    /// <summary>
    /// Writes the certificate to the main slot after a user login. The bytes are parsed as an X.509
    /// certificate first, so a CertificateException is logged as invalid input before anything is
    /// created. The returned info reuses the parsed certificate together with the Id and common
    /// name derived by CertificateObject.
    /// </summary>
    public async Task<CertificateInfo?> ImportCertificateAsync(string pin, byte[] certificate)
    {
        ArgumentException.ThrowIfNullOrEmpty(pin);
        ArgumentNullException.ThrowIfNull(certificate);
        
        ISession? session = null;
        try
        {
            session = Slot.OpenSession(SessionType.ReadWrite);
            // Note: This does not logout on the CSP
            session.Login(CKU.CKU_USER, pin);
            var x509 = new X509Certificate(certificate);
            var certificateObject = new CertificateObject(x509, Factories.ObjectAttributeFactory);
            await session.CreateObjectAsync(certificateObject);

            return new CertificateInfo
            {
                Certificate = x509,
                Id = certificateObject.Id,
                CommonName = certificateObject.CommonName
            };
        }
        catch (CertificateException e)
        {
            Logger?.LogError(e, "Invalid certificate");
            return null;
        }
        catch (Pkcs11Exception e)
        {
            Logger?.LogError(e, "Failed to import certificate");
            return null;
        }
        finally
        {
            session?.LogoutAndRelease();
        }
    }
    
    /// <summary>
    /// Looks up one certificate by CKA_ID on the signature slot without logging in. Zero or several
    /// matches give null. The second catch covers parse failures of the stored bytes, which are
    /// logged as a possibly invalid certificate.
    /// </summary>
    public Task<X509Certificate?> ExportCertificateAsync(byte[] id)
    {
        ArgumentNullException.ThrowIfNull(id);
        ISession? session = null;
        try
        {
            session = SignatureSlot.OpenSession(SessionType.ReadOnly);
            var certificateHandle = FindCertificateObject(session, id);

            if (certificateHandle is null)
                return Task.FromResult<X509Certificate?>(null);
            
            var attribute = GetAttribute(session, CKA.CKA_VALUE, certificateHandle);
            return Task.FromResult<X509Certificate?>(new X509Certificate(attribute.GetValueAsByteArray()));
        }
        catch (Pkcs11Exception e)
        {
            Logger?.LogError(e, "Failed to export certificate");
            return Task.FromResult<X509Certificate?>(null);
        }
        catch (Exception e)
        {
            Logger?.LogError(e, "Failed to export certificate - potentially invalid");
            return Task.FromResult<X509Certificate?>(null);
        }
        finally
        {
            session?.CloseSession();
            session?.Dispose();
        }
    }

    /// <summary>
    /// Same lookup rules as GetCertificatesAsync, but returns only parsed certificates. A single
    /// unparsable certificate makes the whole call return null.
    /// </summary>
    public Task<IList<X509Certificate>?> ExportCertificatesAsync()
    {
        ISession? session = null;
        try
        {
            session = SignatureSlot.OpenSession(SessionType.ReadOnly);
            var certificateObjects = FindCertificateObjects(session);
            if (certificateObjects == null)
                return Task.FromResult<IList<X509Certificate>?>(null);

            var x509Certificates = new List<X509Certificate>(certificateObjects.Count);

            foreach (var certificateObject in certificateObjects)
            {
                var certificate = new X509Certificate(GetAttribute(session, CKA.CKA_VALUE, certificateObject)
                    .GetValueAsByteArray());
                x509Certificates.Add(certificate);
            }

            return Task.FromResult<IList<X509Certificate>?>(x509Certificates);
        }
        catch (Pkcs11Exception e)
        {
            Logger?.LogError(e, "Failed to export certificate");
            return Task.FromResult<IList<X509Certificate>?>(null);
        }
        catch (Exception e)
        {
            Logger?.LogError(e, "Failed to export certificate - potentially invalid");
            return Task.FromResult<IList<X509Certificate>?>(null);
        }
        finally
        {
            session?.CloseSession();
            session?.Dispose();
        }
    }

    /// <summary>
    /// Logs in as user on the main slot, finds the certificate by id and parses it to get its
    /// public key. It then looks up the matching RSA key pair. The certificate is always destroyed;
    /// the keys are destroyed only when FindKeyPair found a clean pair, so EC certificates lose
    /// only the certificate object. It returns true in both cases.
    /// </summary>
    public Task<bool> DeleteCertificateAsync(byte[] id, string pin)
    {
        try
        {
            using var session = Slot.OpenSession(SessionType.ReadWrite);
            session.Login(CKU.CKU_USER, pin);
        
            var certificateHandle = FindCertificateObject(session, id);
            if (certificateHandle is null)
            {
                Logger?.LogWarning("Tried to delete certificate that does not exist");
                return Task.FromResult(false);
            }
            
            var certificateValue = GetAttribute(session, CKA.CKA_VALUE, certificateHandle);
            var blob = new X509Certificate(certificateValue.GetValueAsByteArray());
            var publicKeyParameters = blob.GetPublicKey();

            // The key pair must be located while the certificate still exists, because its public
            // key is the only search input.
            var keyPair = FindKeyPair(session, publicKeyParameters);
            
            // Delete keys after certificate - cert carries public key
            session.DestroyObject(certificateHandle);
            if (keyPair is not null)
            {
                session.DestroyObject(keyPair.PrivateKey!);
                session.DestroyObject(keyPair.PublicKey!);
            }

            // Closes the session explicitly before returning; the using declaration still disposes
            // it afterwards.
            session.CloseSession();
            return Task.FromResult(true);
        }
        catch (Pkcs11Exception e)
        {
            Logger?.LogError(e, "Failed to delete certificate");
            return Task.FromResult(false);
        }
        catch (ArgumentException e)
        {
            Logger?.LogError(e, "Failed to delete certificate");
            return Task.FromResult(false);
        }
    }
    
    /// <summary>
    /// Combines two policies so one PIN can satisfy both. It takes the larger MinLength and the
    /// smaller MaxLength; for example, min 6 vs 8 gives 8, and max 16 vs 12 gives 12. A character
    /// rule is taken from policy1 only when it is Mandatory, otherwise from policy2. For the three
    /// Max counters the larger value is kept, for example MaxRepeated 2 vs 3 gives 3.
    /// </summary>
    private static TokenPinPolicy MergePinPolicies(TokenPinPolicy policy1, TokenPinPolicy policy2)
    {
        return new TokenPinPolicy
        {
            MinLength = policy1.MinLength < policy2.MinLength ? policy2.MinLength : policy1.MinLength,
            MaxLength = policy1.MaxLength < policy2.MaxLength ? policy1.MaxLength : policy2.MaxLength,
            Numeric = policy1.Numeric == TokenPinPolicyRuleState.Mandatory ? policy1.Numeric : policy2.Numeric,
            NonAlphanumeric = policy1.NonAlphanumeric == TokenPinPolicyRuleState.Mandatory ? policy1.NonAlphanumeric : policy2.NonAlphanumeric,
            SpecialChars = policy1.SpecialChars == TokenPinPolicyRuleState.Mandatory ? policy1.SpecialChars : policy2.SpecialChars,
            Uppercase = policy1.Uppercase == TokenPinPolicyRuleState.Mandatory ? policy1.Uppercase : policy2.Uppercase,
            Lowercase = policy1.Lowercase == TokenPinPolicyRuleState.Mandatory ? policy1.Lowercase : policy2.Lowercase,
            // All pin policies reject maximum values
            MaxAdjacent = policy1.MaxAdjacent < policy2.MaxAdjacent ? policy2.MaxAdjacent : policy1.MaxAdjacent,
            MaxSequence = policy1.MaxSequence < policy2.MaxSequence ? policy2.MaxSequence : policy1.MaxSequence,
            MaxRepeated = policy1.MaxRepeated < policy2.MaxRepeated ? policy2.MaxRepeated : policy1.MaxRepeated,
        };
    }

    /// <summary>
    /// Collects PIN policies from every PIN_POLICY hardware-feature object on the general slot.
    /// Each object is mapped to a role by its role id, and objects with unmapped ids are skipped,
    /// so no Admin entry is ever produced. Both a Token and a DigitalSignaturePIN policy must be
    /// present, otherwise the result is null.
    /// </summary>
    public TokenPinRequirements? GetPinRequirements()
    {
        ISession? session = null;
        try
        {
            session = GeneralSlot.OpenSession(SessionType.ReadOnly);
            var factory = Factories.ObjectAttributeFactory;
            var filter = new List<IObjectAttribute>
            {
                factory.Create(CKA.CKA_CLASS, CKO.CKO_HW_FEATURE),
                factory.Create(CKA.CKA_HW_FEATURE_TYPE, ETCKH.PIN_POLICY),
            };
            var pinPoliciesHwFeatures = session.FindAllObjects(filter);
            var attributeList = new List<ulong>()
            {
                ETCKA.ETCKA_PIN_ROLE_ID,
                ETCKA.ETCKA_PIN_MAX_LEN,
                ETCKA.ETCKA_PIN_MIN_LEN,
                ETCKA.ETCKA_PIN_NUMBERS,
                ETCKA.ETCKA_PIN_LOWER_CASE,
                ETCKA.ETCKA_PIN_UPPER_CASE,
                ETCKA.ETCKA_PIN_SPECIAL,
                ETCKA.ETCKA_PIN_NON_ALPHA,
                ETCKA.ETCKA_PIN_MAX_REPEATED,
                ETCKA.ETCKA_PIN_MAX_SEQUENCE,
                ETCKA.ETCKA_PIN_MAX_ADJACENT,
                ETCKA.ETCKA_PIN_MIX_CHARS,
            };
            var roleToPolicyMapping = new Dictionary<TokenPinRole, TokenPinPolicy>();
            foreach (var handle in pinPoliciesHwFeatures)
            {
                
                var attributes = session.GetAttributeValue(handle, attributeList);
                // These are the values used when the token omits an attribute: 0 for lengths and
                // counters, and Permitted for every character rule.
                ulong role = 0;
                var maxLength = 0;
                var minLength = 0;
                var numeric = TokenPinPolicyRuleState.Permitted;
                var nonAlphanumeric = TokenPinPolicyRuleState.Permitted;
                var specialChars = TokenPinPolicyRuleState.Permitted;
                var lowerCase = TokenPinPolicyRuleState.Permitted;
                var upperCase = TokenPinPolicyRuleState.Permitted;
                var maxAdjacent = 0;
                var maxSequences = 0;
                var maxRepeated = 0;
                
                foreach (var attribute in attributes)
                {
                    switch (attribute.Type)
                    {
                        // Token values are unsigned longs narrowed to int; the rule-state cases
                        // cast the raw number straight to TokenPinPolicyRuleState.
                        case ETCKA.ETCKA_PIN_MIN_LEN: minLength = (int)attribute.GetValueAsUlong(); break;
                        case ETCKA.ETCKA_PIN_MAX_REPEATED: maxRepeated = (int)attribute.GetValueAsUlong(); break;
                        case ETCKA.ETCKA_PIN_NUMBERS: numeric = (TokenPinPolicyRuleState)attribute.GetValueAsUlong(); break;
                        case ETCKA.ETCKA_PIN_UPPER_CASE: upperCase = (TokenPinPolicyRuleState)attribute.GetValueAsUlong(); break;
                        case ETCKA.ETCKA_PIN_LOWER_CASE: lowerCase = (TokenPinPolicyRuleState)attribute.GetValueAsUlong(); break;
                        case ETCKA.ETCKA_PIN_SPECIAL: specialChars = (TokenPinPolicyRuleState)attribute.GetValueAsUlong(); break;
                        case ETCKA.ETCKA_PIN_MAX_LEN: maxLength = (int)attribute.GetValueAsUlong(); break;
                        case ETCKA.ETCKA_PIN_NON_ALPHA: nonAlphanumeric = (TokenPinPolicyRuleState)attribute.GetValueAsUlong(); break;
                        case ETCKA.ETCKA_PIN_MAX_SEQUENCE: maxSequences = (int)attribute.GetValueAsUlong(); break;
                        case ETCKA.ETCKA_PIN_MAX_ADJACENT: maxAdjacent = (int)attribute.GetValueAsUlong(); break;
                        case ETCKA.ETCKA_PIN_ROLE_ID: role = attribute.GetValueAsUlong(); break;
                    }
                }
                
                // CKU_USER and vendor role 1 both map to Token, vendor role 3 maps to the
                // signature PIN, and vendor role 4 maps to the signature PUK.
                TokenPinRole? roleType = role switch
                {
                    (ulong)CKU.CKU_USER or ETCKU.ETCKU_ROLE_1 => TokenPinRole.Token,
                    ETCKU.ETCKU_ROLE_3 => TokenPinRole.DigitalSignaturePIN,
                    ETCKU.ETCKU_ROLE_4 => TokenPinRole.DigitalSignaturePUK,
                    _ => null
                };

                if (roleType is null)
                    continue;

                var policy = new TokenPinPolicy
                {
                    MinLength = minLength,
                    MaxLength = maxLength,
                    Numeric = numeric,
                    NonAlphanumeric = nonAlphanumeric,
                    SpecialChars = specialChars,
                    Lowercase = lowerCase,
                    Uppercase = upperCase,
                    MaxAdjacent = maxAdjacent,
                    MaxSequence = maxSequences,
                    MaxRepeated = maxRepeated
                };
                
                // TryAdd keeps the first policy seen for a role; later objects for the same role
                // are ignored.
                roleToPolicyMapping.TryAdd(roleType.Value, policy);
            }

            if (!roleToPolicyMapping.TryGetValue(TokenPinRole.Token, out var userPolicy)
                || !roleToPolicyMapping.TryGetValue(TokenPinRole.DigitalSignaturePIN, out var digitalSignaturePolicy))
            {
                Logger?.LogError("Could not find pin policy objects");
                return null;
            }

            // Without a separate signature slot, the user PIN also serves the signature role, so
            // the Token entry is replaced by the stricter merge of both policies. LinkedPolicies
            // reports that case to the caller.
            if (!CanDoDigitalSignatureLogin)
            {
                roleToPolicyMapping[TokenPinRole.Token] = MergePinPolicies(userPolicy, digitalSignaturePolicy);
            }

            return new TokenPinRequirements
            {
                PinPolicies = roleToPolicyMapping,
                LinkedPolicies = !CanDoDigitalSignatureLogin
            };
        }
        catch (Pkcs11Exception e)
        {
            Logger?.LogError(e, "Failed to read pin policy object");
            return null;
        }
        finally
        {
            session?.CloseSession();
            session?.Dispose();
        }
    }

    /// <summary>
    /// Initialization without link-mode handling, in three steps that each return false on failure
    /// and leave earlier changes on the token. First it re-initializes the main slot's token with
    /// the SO PIN and label, sets the user PIN to newPassword and changes the SO PIN. Next it sets
    /// the signature PIN and PUK on SignatureSlot. Finally it creates the initialization data
    /// object as the new user.
    /// </summary>
    public async Task<bool> InitializeAsync(string soPin, string newSoPin, string newPassword, string puk, string newPuk, string newPin, string label)
    {
        ISession? session = null;
        try
        {
            Slot.InitToken(soPin, label);
            session = Slot.OpenSession(SessionType.ReadWrite);
            session.Login(CKU.CKU_SO, soPin);
            session.InitPin(newPassword);
            // The SO PIN is changed last because the login just above still used the old SO PIN.
            session.SetPin(soPin, newSoPin);
        }
        catch (Pkcs11Exception e)
        {
            Logger?.LogError(e, "Failed to initialize device");
            return false;
        }
        finally
        {
            if (session is not null)
                session.LogoutAndRelease();
        }

        // Cleared so the next finally block cannot log out the session already released above.
        session = null;
        try
        {
            session = SignatureSlot.OpenSession(SessionType.ReadWrite);
            // The PUK is used as the SO credential of the signature slot; InitPin then sets the
            // signature PIN and SetPin replaces the PUK.
            session.Login(CKU.CKU_SO, puk);
            session.InitPin(newPin);
            session.SetPin(puk, newPuk);
        }
        catch (Pkcs11Exception e)
        {
            Logger?.LogError(e, "Failed to set digital signature PIN/PUK");
            return false;
        }
        finally
        {
            if (session is not null)
                session.LogoutAndRelease();
        }

        try
        {
            using var userSession = Slot.OpenSession(SessionType.ReadWrite);
            userSession.Login(CKU.CKU_USER, newPassword);
            // The data object is tagged with the application id from options and is written only
            // after the new user password works for a login.
            var dataObject = new InitializationDataObject(Factories.ObjectAttributeFactory, Options.DataObjectApplicationId);
            await userSession.CreateObjectAsync(dataObject);
            userSession.Logout();
        }
        catch (Pkcs11Exception e)
        {
            Logger?.LogError(e, "Failed to create initialization object");
            return false;
        }

        IsInitialized = true;
        return true;
    }

    /// <summary>
    /// Returns true when the return value's numeric value equals any member of PasswordProblem.
    /// Each boxed enum value is unboxed straight to ulong, so this only works if PasswordProblem's
    /// underlying type is ulong.
    /// </summary>
    private static bool IsPasswordProblem(CKR rv)
    {
        foreach (var problemValue in typeof(PasswordProblem).GetEnumValues())
        {
            if ((ulong)problemValue == (ulong)rv)
                return true;
        }

        return false;
    }
    
    /// <summary>
    /// True only when the link flags are exactly PresentOK, since equality rejects combined flags,
    /// or when a separate signature slot exists. Each call queries the token through
    /// GetLinkModeState.
    /// </summary>
    public bool IsLinkModeSupported()
    {
        return GetLinkModeState() == LinkModeFlags.PresentOK || CanDoDigitalSignatureLogin;
    }

    /// <summary>
    /// Initialization that takes link mode into account. It aborts when the link state is unknown,
    /// and repairs any state other than NotPresent or PresentOK first. It then uses the vendor
    /// extended-init sequence on the general slot: init with SO PIN and label, set the user PIN,
    /// write a TokenInitObject and finalize. Afterwards it changes the SO PIN on the main slot,
    /// writes the initialization data object and reloads the token info.
    /// </summary>
    public async Task<TokenInitializationResult> InitializeAsync(string soPin, string newSoPin, string newPassword, string puk, string newPuk, string newPin, string label, bool initWithLinkMode)
    {
        var linkModeState = GetLinkModeState();
        if (linkModeState is null)
        {
            Logger?.LogWarning("Current link mode state could not be determined - cancelling");
            return TokenInitializationResult.Failure;
        }

        switch (linkModeState)
        {
            case LinkModeFlags.NotPresent:
                Logger?.LogInformation("Device is not in linked mode");
                break;
            case LinkModeFlags.PresentOK:
                Logger?.LogInformation("Device is currently in linked mode");
                break;
            default:
                Logger?.LogWarning("Link mode state broken: {LinkModeState}", linkModeState);
                if (!RepairLinkMode(linkModeState.Value, initWithLinkMode, soPin, newSoPin, newPassword, newPin, puk, newPuk))
                {
                    Logger?.LogError("Failed to repair link mode");
                    return TokenInitializationResult.Failure;
                }

                if (linkModeState.Value.HasFlag(LinkModeFlags.AdminBroken))
                {
                    // An admin repair has already moved the SO PIN and PUK to their new values, so
                    // later steps must log in with those.
                    soPin = newSoPin;
                    puk = newPuk;
                }
                break;
        }

        // Link mode is honoured only if the device supports it. For example, a NotPresent state
        // with no signature slot gives isLinkMode false, which forces initWithLinkMode to false
        // even when the caller asked for it.
        var isLinkMode = linkModeState == LinkModeFlags.PresentOK || CanDoDigitalSignatureLogin;
        initWithLinkMode = isLinkMode && initWithLinkMode;

        try
        {
            var context = GeneralSlot.ExtendedInitTokenInit(soPin, label, (ulong)CKU.CKU_USER);
            GeneralSlot.ExtendedInitPin(context, newPassword, (ulong)CKU.CKU_USER);

            var tokenInit = new TokenInitObject(Factories.ObjectAttributeFactory)
            {
                SupportsLinkMode = isLinkMode,
                IsLinkMode = initWithLinkMode
            };

            if (isLinkMode)
            {
                // Separate signature PIN and PUK are supplied only when link mode is supported but
                // not chosen. When linked, the signature role follows the token password, so they
                // stay unset.
                if (!initWithLinkMode)
                {
                    tokenInit.NewPIN = newPin;
                    tokenInit.NewPUK = newPuk;
                }

                // The current PUK is passed only when the device was not yet linked.
                if (linkModeState == LinkModeFlags.NotPresent)
                {
                    tokenInit.CurrentPUK = puk;
                }
            }

            // The init object is written through the session held by the extended-init context,
            // before that context is finalized.
            await context.Session.CreateObjectAsync(tokenInit);
            GeneralSlot.ExtendedInitTokenFinal(context);
        }
        catch (Pkcs11Exception e)
        {
            Logger?.LogError(e, "Failed to initialize token - RV: {RvCode}", e.RV);

            // TokenInfo is refreshed even on failure so label and serial reflect what the token
            // reports after the aborted attempt.
            ReloadTokenInfo();
            
            // A return value that matches PasswordProblem yields that specific problem. Otherwise
            // a value defined in InitializationFailure yields that failure, and anything else
            // yields the generic Failure. Enum.IsDefined is given an int, so InitializationFailure
            // must have int as its underlying type.
            if (IsPasswordProblem(e.RV))
                return TokenInitializationResult.Fail((PasswordProblem)e.RV);
            
            return Enum.IsDefined(typeof(InitializationFailure), (int)e.RV)
                ? TokenInitializationResult.Fail((InitializationFailure)(int)e.RV)
                : TokenInitializationResult.Failure;
        }

        try
        {
            // After the extended init the SO PIN is still soPin, so this login uses it and then
            // switches the SO PIN to newSoPin.
            using var session = Slot.OpenSession(SessionType.ReadWrite);
            session.Login(CKU.CKU_SO, soPin);
            session.SetPin(soPin, newSoPin);
            session.Logout();
        }
        catch (Pkcs11Exception e)
        {
            Logger?.LogError(e, "Failed to change admin password after initialization");
            return TokenInitializationResult.Failure;
        }

        try
        {
            using var dataSession = Slot.OpenSession(SessionType.ReadWrite);
            dataSession.Login(CKU.CKU_USER, newPassword);
            var dataObject = new InitializationDataObject(Factories.ObjectAttributeFactory, Options.DataObjectApplicationId);
            await dataSession.CreateObjectAsync(dataObject);

            dataSession.Logout();
        }
        catch (Pkcs11Exception e)
        {
            Logger?.LogError(e, "Failed to create initialization object");
            return TokenInitializationResult.Failure;
        }

        ReloadTokenInfo();
        IsInitialized = true;
        return TokenInitializationResult.Success;
    }

    /// <summary>
    /// Every path assigns IsInitialized, which MemberNotNull relies on. It looks for the data
    /// object tagged with the encoded Initialization type, without a login. No match gives false;
    /// otherwise the object's CKA_VALUE is read as a bool. More than one match makes
    /// SingleOrDefault throw, and that lands in the general catch, which returns true.
    /// </summary>
    [MemberNotNull(nameof(IsInitialized))]
    public Task<bool> IsInitializedAsync()
    {
        try
        {
            using var session = GeneralSlot.OpenSession(SessionType.ReadWrite);
            var factory = Factories.ObjectAttributeFactory;
            var filter = new List<IObjectAttribute>(2)
            {
                factory.Create(CKA.CKA_CLASS, CKO.CKO_DATA),
                factory.Create(CKA.CKA_APPLICATION, DataObjectEncoding.GetEncoded(DataObjectType.Initialization))
            };
            var initializationDataObject = session.FindAllObjects(filter).SingleOrDefault();
            if (initializationDataObject is null)
            {
                IsInitialized = false;
                return Task.FromResult(false);
            }

            var isInitialized = GetAttribute(session, CKA.CKA_VALUE, initializationDataObject)
                .GetValueAsBool();
            IsInitialized = isInitialized;
            return Task.FromResult(isInitialized);
        }
        catch (Pkcs11Exception e)
        {
            Logger?.LogError(e, "Failed to read data objects");
            IsInitialized = true;
            return Task.FromResult(true);
        }
        // There are boards where we can't even read this data object - We just assume
        // the board is initialized, because in otherwise our only real way to access
        // a token is likely via PKW + challenge response
        catch (Exception e)
        {
            Logger?.LogError(e, "Initialization state is unclear");
            IsInitialized = true;
            return Task.FromResult(true);
        }
    }

    /// <summary>
    /// Reads retry counters for a role. Without link-mode support the signature roles are first
    /// remapped to Token and Admin, and the returned Role is the remapped one. For example,
    /// DigitalSignaturePUK on such a device becomes Admin and is looked up under CKU_SO. Missing
    /// counters default to 0.
    /// </summary>
    public Task<TokenPinLimit?> GetPinRetriesAsync(TokenPinRole role)
    {
        if (!Enum.IsDefined(role))
            throw new ArgumentException("Value not defined for TokenPinRole", nameof(role));

        // Special case: Not linked on unlinkable card means SigPin -> UserPin and SigPuk -> Admin
        var isLinkMode = IsLinkModeSupported();
        if (!isLinkMode)
        {
            role = role switch
            {
                TokenPinRole.DigitalSignaturePIN => TokenPinRole.Token,
                TokenPinRole.DigitalSignaturePUK => TokenPinRole.Admin,
                _ => role
            };
            Logger?.LogWarning("Device does not support linked mode - requesting {PinRole} pin policy instead", role);
        }
        
        ISession? session = null;
        try
        {
            // With link mode the signature roles use vendor role ids 3 and 4; Token and Admin
            // always use the standard PKCS#11 user types.
            var roleCode = role switch
            {
                TokenPinRole.Token => (ulong)CKU.CKU_USER,
                TokenPinRole.Admin => (ulong)CKU.CKU_SO,
                TokenPinRole.DigitalSignaturePIN => isLinkMode ? ETCKU.ETCKU_ROLE_3 : (ulong)CKU.CKU_USER,
                TokenPinRole.DigitalSignaturePUK => isLinkMode ? ETCKU.ETCKU_ROLE_4 : (ulong)CKU.CKU_SO,
                _ => throw new ArgumentException("Unknown role", nameof(role))
            };
            
            var factory = Factories.ObjectAttributeFactory;
            var filter = new List<IObjectAttribute>(3)
            {
                factory.Create(CKA.CKA_CLASS, CKO.CKO_HW_FEATURE),
                factory.Create(CKA.CKA_HW_FEATURE_TYPE, ETCKH.PIN_CONFIG),
                factory.Create(ETCKA.ETCKA_PIN_ROLE_ID, roleCode),
            };

            // Unlike the other hardware-feature lookups, this one runs on the main slot. The
            // session is opened after the filter is built, so a role error thrown above never
            // opens one.
            session = Slot.OpenSession(SessionType.ReadOnly);
            // Several matching config objects make SingleOrDefault throw
            // InvalidOperationException, which the Pkcs11Exception catch does not handle.
            var pinConfigHwFeature = session.FindAllObjects(filter).SingleOrDefault();
            if (pinConfigHwFeature is null)
            {
                Logger?.LogError("Could not find pin policy object for {PinRole}", role);
                return Task.FromResult<TokenPinLimit?>(null);
            }
            var attributeList = new List<ulong>(3)
            {
                ETCKA.ETCKA_PIN_RETRY,
                ETCKA.ETCKA_PIN_RETRY_MAX,
                ETCKA.ETCKA_PIN_RETRY_MAX_LIMIT
            };
            var attributes = session.GetAttributeValue(pinConfigHwFeature, attributeList);
            
            var availableRetries = 0;
            var maxRetries = 0;
            var maxRetriesLimit = 0;
            
            foreach (var attribute in attributes)
            {
                switch (attribute.Type)
                {
                    case ETCKA.ETCKA_PIN_RETRY: availableRetries = (int)attribute.GetValueAsUlong(); break;
                    case ETCKA.ETCKA_PIN_RETRY_MAX: maxRetries = (int)attribute.GetValueAsUlong(); break;
                    case ETCKA.ETCKA_PIN_RETRY_MAX_LIMIT: maxRetriesLimit = (int)attribute.GetValueAsUlong(); break;
                }
            }
            return Task.FromResult<TokenPinLimit?>(new TokenPinLimit
            {
                Role = role,
                AvailableRetries = availableRetries,
                MaxRetries = maxRetries,
                MaxRetriesLimit = maxRetriesLimit
            });
        }
        catch (Pkcs11Exception e)
        {
            Logger?.LogError(e, "Failed to retrieve pin retries");
            return Task.FromResult<TokenPinLimit?>(null);
        }
        finally
        {
            // Only closes the session; nothing here logged in, so no logout is needed.
            session?.CloseSession();
        }
    }

    /// <summary>
    /// Logs in as user on SignatureSlot and signs the raw data with the key type's SHA-512
    /// mechanism, so hashing happens on the token. It returns the raw signature bytes, or null on a
    /// PKCS#11 error. A key type missing from the mapping throws KeyNotFoundException, which is not
    /// caught here.
    /// </summary>
    public Task<byte[]?> SignAsync(string pin, TokenKeyPair keyPair, byte[] data)
    {
        ArgumentNullException.ThrowIfNull(pin);
        ArgumentNullException.ThrowIfNull(keyPair);
        ArgumentNullException.ThrowIfNull(data);

        ISession? session = null;
        try
        {
            session = SignatureSlot.OpenSession(SessionType.ReadOnly);
            session.Login(CKU.CKU_USER, pin);
            
            using var mechanism = Factories.MechanismFactory.Create(SigningMechanismMapping[keyPair.Type]);
            var signature = session.Sign(mechanism, keyPair.PrivateKey, data);
            return Task.FromResult<byte[]?>(signature);
        }
        catch (Pkcs11Exception e)
        {
            Logger?.LogError(e, "Failed to sign data");
            return Task.FromResult<byte[]?>(null);
        }
        finally
        {
            session?.LogoutAndRelease();
        }
    }
}
