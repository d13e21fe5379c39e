using EnrollmentApp.Core.Pkcs.Objects.Abstractions;

namespace EnrollmentApp.Core.Pkcs.Objects
{
    public static class DataObjectEncoding
    {
        /// <summary>
        /// The CKA_APPLICATION value that marks a data object of the given type.
        /// </summary>
        public static string GetEncoded(DataObjectType type) => $"EnrollmentApp.{type}";
    }
}
