/*
 * Covers token initialization through AppPkcsTokenDevice.InitializeAsync, in both its staged form
 * and its boolean form. The staged form is driven by the Initialize helper and runs in link mode
 * by default. Each test starts from a token whose link-mode flags are set through StandInToken. It
 * then checks the result and reads the token state back, either through raw PKCS#11 attributes or
 * through device queries such as CheckPin and GetLinkModeState.
 */
using EnrollmentApp.Core.Pkcs;
using EnrollmentApp.Core.Pkcs.Settings;
using EnrollmentApp.Core.Pkcs.Vendor;
using EnrollmentApp.Tests.Helpers;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;

namespace EnrollmentApp.Tests;

public class TokenInitializationTests
{
    private const string NewAdmin = "Admin2024x";
    private const string Password = "Pass4719";

    /// <summary>
    /// Fixes every argument except the token password and the link flag. The SO PIN must be the one
    /// StandInToken initialized the token with.
    /// </summary>
    private static Task<TokenInitializationResult> Initialize(AppPkcsTokenDevice device, string password = Password, bool linked = true) =>
        device.InitializeAsync(StandInToken.SoPin, NewAdmin, password, "000000", "123456", "654321", "Label", linked);

    [Fact]
    public async Task StagedInitialization_InLinkMode_CreatesALinkedTokenInitObject()
    {
        using var token = new StandInToken(LinkModeFlags.PresentOK);
        var device = token.CreateDevice();

        Assert.True((await Initialize(device)).IsSuccessful);

        using var session = token.Slot.OpenSession(SessionType.ReadOnly);
        var factory = session.Factories.ObjectAttributeFactory;
        // Looks for a hardware-feature object with the vendor attribute set. Assert.Single
        // requires exactly one such object.
        var handles = session.FindAllObjects([factory.Create(CKA.CKA_CLASS, CKO.CKO_HW_FEATURE), factory.Create(ETCKA.ETCKA_CC, true)]);
        // Reads the link attribute from that object. It must be true after a linked
        // initialization.
        var isLinkMode = session.GetAttributeValue(Assert.Single(handles), [(ulong)ETCKA.ETCKA_IDP_CC_LINK])[0];
        Assert.True(isLinkMode.GetValueAsBool());
    }

    [Fact]
    public async Task StagedInitialization_ReportsThePasswordProblemAndTakesACorrectedOne()
    {
        using var token = new StandInToken();
        var device = token.CreateDevice();

        // "Pass1234" ends in the four-digit run 1234. That run breaks the token password's
        // MaxSequence rule, whose limit is 3.
        var result = await Initialize(device, "Pass1234");

        Assert.False(result.IsSuccessful);
        Assert.Equal(PasswordProblem.MaxSequence, result.PasswordProblem);
        // The failed attempt leaves the token uninitialized, so the corrected password can be
        // applied on the same device.
        Assert.False(await device.IsInitializedAsync());

        Assert.True((await Initialize(device)).IsSuccessful);
        Assert.True(device.CheckPin(TokenPinRole.Token, Password));
    }

    [Fact]
    public async Task StagedInitialization_RepairsABrokenAdminLinkFirst()
    {
        // The token starts out both linked and with a broken admin link.
        using var token = new StandInToken(LinkModeFlags.AdminBroken | LinkModeFlags.StateLinked);
        var device = token.CreateDevice();

        Assert.True((await Initialize(device)).IsSuccessful);

        // After initialization only the StateLinked flag remains, so the repair cleared
        // AdminBroken.
        Assert.Equal(LinkModeFlags.StateLinked, device.GetLinkModeState());
        Assert.True(device.CheckPin(TokenPinRole.Admin, NewAdmin));
    }

    [Fact]
    public async Task InitializationWithoutVendorStaging_SetsPasswordsAndMarksTheToken()
    {
        using var token = new StandInToken();
        var device = token.CreateDevice();

        // One slot serves as signature slot too, so its PUK is the new admin password.
        Assert.True(await device.InitializeAsync(StandInToken.SoPin, NewAdmin, Password, NewAdmin, NewAdmin, Password, "Plain"));

        // A new device over the same slot, so the check reads the token rather than state cached
        // in the first device.
        Assert.True(await token.CreateDevice().IsInitializedAsync());
        Assert.True(device.CheckPin(TokenPinRole.Token, Password));
        // A wrong SO PIN makes the boolean form return false.
        Assert.False(await device.InitializeAsync("wrong", NewAdmin, Password, NewAdmin, NewAdmin, Password, "Plain"));
    }
}
