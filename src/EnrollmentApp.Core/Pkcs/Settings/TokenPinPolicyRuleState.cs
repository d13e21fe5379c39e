/*
 * Four states a PIN policy rule can take, numbered zero to three.
 */
namespace EnrollmentApp.Core.Pkcs.Settings
{
    public enum TokenPinPolicyRuleState
    {
        Permitted = 0,
        Forbidden = 1,
        Mandatory = 2,
        Customized = 3
    }
}
