/*
 * Cryptoki object tagged with a kind; Initialization, valued one, is the only kind.
 */
namespace EnrollmentApp.Core.Pkcs.Objects.Abstractions
{
    public interface IDataObject : ICryptokiObject
    {
        DataObjectType Type { get; }
    }

    public enum DataObjectType
    {
        Initialization = 1
    }
}
