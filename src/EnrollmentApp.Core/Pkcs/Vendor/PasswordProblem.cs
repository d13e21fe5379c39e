namespace EnrollmentApp.Core.Pkcs.Vendor;

/*
 PWP_MAXSEQUENCE
    Max. numeric sequence in the password is greater than the specified limit.
    
 PWP_MAXADJACENT
    Max. alpha sequence in the password is greater than the specified limit.
    
 PWP_COMPLEXITY_1
    Password complexity first.
    The value of PKCS#11 Error depends on the PINComplexity field/bit in Token Info - Target/PIN/PinComplexityCode.
    
 PWP_COMPLEXITY_2
    Password complexity second.
    The value of PKCS#11 Error depends on the PINComplexity field/bit in Token Info - Target/PIN/PinComplexityCode.
*/

public enum PasswordProblem : ulong
{
    None = 0,
    MaxSequence = ETCKF.ETCKF_PIN_MAX_SEQUENCE,
    MaxAdjacent = ETCKF.ETCKF_PIN_MAX_ADJACENT,
    Complexity1 = ETCKF.ETCKF_PIN_COMPLEXITY_1,
    Complexity2 = ETCKF.ETCKF_PIN_COMPLEXITY_2,
}
