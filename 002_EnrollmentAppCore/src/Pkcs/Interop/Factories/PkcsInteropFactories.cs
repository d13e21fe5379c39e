using Net.Pkcs11Interop.HighLevelAPI;
using Net.Pkcs11Interop.HighLevelAPI.Factories;

namespace EnrollmentApp.Core.Pkcs.Interop.Factories;

using Factories40 = Net.Pkcs11Interop.HighLevelAPI40.Factories;
using Factories41 = Net.Pkcs11Interop.HighLevelAPI41.Factories;
using Factories80 = Net.Pkcs11Interop.HighLevelAPI80.Factories;
using Factories81 = Net.Pkcs11Interop.HighLevelAPI81.Factories;
using EnrollmentApp.Core.OS;

public static class PkcsInteropFactories
{
    public static Pkcs11InteropFactories Create(IPkcs11LibraryFactory? libraryFactory = null,
                                                ISlotFactory? slotFactory = null,
                                                ISessionFactory? sessionFactory = null,
                                                IObjectAttributeFactory? objectAttributeFactory = null,
                                                IObjectHandleFactory? objectHandleFactory = null,
                                                IMechanismFactory? mechanismFactory = null,
                                                IMechanismParamsFactory? mechanismParamsFactory = null)
    {
        var information = OSInformation.DetectOperatingSystem();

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

        return new Pkcs11InteropFactories(libraryFactory,
                                          slotFactory,
                                          sessionFactory,
                                          objectAttributeFactory,
                                          objectHandleFactory,
                                          mechanismFactory,
                                          mechanismParamsFactory);
    }
}

internal class PkcsLibraryFactory : IPkcs11LibraryFactory
{
    private readonly IPkcs11LibraryFactory _factory;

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

    public IPkcs11Library LoadPkcs11Library(Pkcs11InteropFactories factories, string libraryPath, Net.Pkcs11Interop.Common.AppType appType)
    {
        return _factory.LoadPkcs11Library(factories, libraryPath, appType);
    }

    public IPkcs11Library LoadPkcs11Library(Pkcs11InteropFactories factories, string libraryPath, Net.Pkcs11Interop.Common.AppType appType, Net.Pkcs11Interop.Common.InitType initType)
    {
        return _factory.LoadPkcs11Library(factories, libraryPath, appType, initType);
    }
}

internal class PkcsMechanismFactory : IMechanismFactory
{
    private readonly IMechanismFactory _factory;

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

    public IMechanism Create(ulong type, Net.Pkcs11Interop.HighLevelAPI.MechanismParams.IMechanismParams parameter)
    {
        return _factory.Create(type, parameter);
    }

    public IMechanism Create(Net.Pkcs11Interop.Common.CKM type, Net.Pkcs11Interop.HighLevelAPI.MechanismParams.IMechanismParams parameter)
    {
        return _factory.Create(type, parameter);
    }
}
