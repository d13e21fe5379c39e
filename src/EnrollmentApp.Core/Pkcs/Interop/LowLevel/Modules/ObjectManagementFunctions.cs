using Net.Pkcs11Interop.Common;
using EnrollmentApp.Core.Pkcs.Interop.LowLevel.Objects;

namespace EnrollmentApp.Core.Pkcs.Interop.LowLevel.Modules
{
}
