/*
 * Reads token properties through AppPkcsTokenDevice on fresh tokens. These are the link-mode
 * flags, the merged PIN policies, and the PIN retry counters. The retry test also checks that a
 * failed CheckPin costs exactly one retry. It then checks that a later operation with the right
 * PIN leaves the token usable for another login.
 */
using EnrollmentApp.Core.Pkcs.Settings;
using EnrollmentApp.Core.Pkcs.Vendor;
using EnrollmentApp.Tests.Helpers;

namespace EnrollmentApp.Tests;

public class TokenStateTests
{
    [Fact]
    public void LinkModeState_IsReadFromTheTokenObject()
    {
        using var token = new StandInToken(LinkModeFlags.PresentOK);
        var device = token.CreateDevice();

        // The device reports the same flags StandInToken gave the library.
        Assert.Equal(LinkModeFlags.PresentOK, device.GetLinkModeState());
        Assert.True(device.IsLinkModeSupported());
    }

    [Fact]
    public void PinRequirements_MergeThePoliciesWithoutASignatureSlot()
    {
        using var token = new StandInToken();

        // The policies are read from a fresh token with a single slot, so no separate signature
        // slot provides its own policy.
        var requirements = token.CreateDevice().GetPinRequirements();

        Assert.NotNull(requirements);
        // With linked policies, the token password policy asserted below is the merged one.
        Assert.True(requirements.LinkedPolicies);
        var policy = requirements.PinPolicies[TokenPinRole.Token];
        Assert.Equal(6, policy.MinLength);
        Assert.Equal(8, policy.MaxLength);
        Assert.Equal(TokenPinPolicyRuleState.Mandatory, policy.Numeric);
        Assert.Equal(TokenPinPolicyRuleState.Forbidden, policy.Uppercase);
        // A MaxSequence of 3 is what makes "Pass1234" fail in TokenInitializationTests.
        Assert.Equal(3, policy.MaxSequence);
        Assert.Equal(TokenPinPolicyRuleState.Forbidden, requirements.PinPolicies[TokenPinRole.DigitalSignaturePIN].SpecialChars);
    }

    [Fact]
    public async Task PinRetries_DropAfterAWrongPin()
    {
        using var token = new StandInToken();
        var device = token.CreateDevice();
        // Read before the wrong PIN, so the next reading can show the decrease.
        var before = await device.GetPinRetriesAsync(TokenPinRole.Token);

        Assert.False(device.CheckPin(TokenPinRole.Token, "wrong-pin"));

        var after = await device.GetPinRetriesAsync(TokenPinRole.Token);
        Assert.Equal(10, before!.MaxRetries);
        // A single wrong PIN lowers the available retries by exactly one. The maximum is 10.
        Assert.Equal(before.AvailableRetries - 1, after!.AvailableRetries);
        // Without link mode the signature PIN's retries are those of the token password.
        Assert.Equal(after.AvailableRetries, (await device.GetPinRetriesAsync(TokenPinRole.DigitalSignaturePIN))!.AvailableRetries);
        // Logs in and closes its session without a logout: the login must end with the last session.
        Assert.False(await device.DeleteCertificateAsync([1], StandInToken.UserPin));
        // The correct PIN still works, so the token was neither locked nor left logged in.
        Assert.True(device.CheckPin(TokenPinRole.Token, StandInToken.UserPin));
    }
}
