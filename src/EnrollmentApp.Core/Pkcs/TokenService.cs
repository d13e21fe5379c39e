/*
 * Loads two PKCS#11 libraries, one for IDPrime slots and one for general token slots, and pairs
 * their slots into AppPkcsTokenDevice objects. GetDevicesAsync lists the slots that have a token
 * present in each library and groups each list by token serial number. Within each IDPrime group
 * it separates the digital signature slot from the token slot. A device is built only when the
 * general library has a slot with the same serial number and slot id. Both libraries stay loaded
 * until Dispose releases them.
 */
using EnrollmentApp.Core.OS;
using EnrollmentApp.Core.Pkcs.Interop;
using EnrollmentApp.Core.Pkcs.Interop.Factories;
using EnrollmentApp.Core.Pkcs.Vendor;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;

namespace EnrollmentApp.Core.Pkcs
{
    public class TokenService : IDisposable
    {
        /// <summary>
        /// Suffix that marks a digital signature slot; for example, a slot described as "Card
        /// (Digital Signature Pin)" matches.
        /// </summary>
        protected static readonly string DigitalSignatureSlotIdentifier = "(Digital Signature Pin)";

        private readonly ILoggerFactory _loggerFactory;
        private readonly IOptionsFactory<PkcsDeviceOptions> _optionsFactory;

        protected ILogger<TokenService> Logger { get; }
        protected IPkcs11Library TokenPkcs11 { get; }
        protected IPkcs11Library IDPrimePkcs11 { get; }

        public TokenService(
            ILoggerFactory loggerFactory,
            IOptionsFactory<PkcsDeviceOptions> optionsFactory,
            IPkcsLibraryResolver libraryResolver)
        {
            _loggerFactory = loggerFactory;
            _optionsFactory = optionsFactory;
            Logger = loggerFactory.CreateLogger<TokenService>();
            PlatformDetectionOverride.OverridePlatform(OSInformation.DetectOperatingSystem());

            var idPrimeFactories = PkcsInteropFactories.Create();
            var tokenFactories = ExtendedPkcsInteropFactories.Create();

            IDPrimePkcs11 = idPrimeFactories.Pkcs11LibraryFactory.LoadPkcs11Library(
                idPrimeFactories,
                libraryResolver.GetIDPrimeLibraryFilePath(),
                AppType.MultiThreaded);

            // If the second library fails to load, the IDPrime library is disposed before the
            // exception is rethrown, so a failed constructor does not keep it open.
            try
            {
                TokenPkcs11 = tokenFactories.Pkcs11LibraryFactory.LoadPkcs11Library(
                    tokenFactories,
                    libraryResolver.GetTokenLibraryFilePath(),
                    AppType.MultiThreaded);
            }
            catch
            {
                IDPrimePkcs11.Dispose();
                throw;
            }
        }

        protected static bool IsDigitalSignatureSlot(ISlotInfo slotInfo)
        {
            return slotInfo.SlotDescription.EndsWith(DigitalSignatureSlotIdentifier);
        }

        /// <summary>
        /// Calling this method can result in corrupt state since certain properties on ISlot and ISlotInfo
        /// throw internal exceptions. This method wraps the calls into a try-catch statement.
        /// </summary>
        /// <returns></returns>
        protected IEnumerable<IGrouping<string, ISlot>> SafeGroupBySerialNumbers(IReadOnlyList<ISlot> slots)
        {
            // Each slot that returns both slot and token info becomes one (serial number, slot)
            // pair. Slots whose calls throw a Pkcs11Exception are logged and left out, so one
            // damaged device does not stop the scan. Other exception types are not caught here.
            var list = new List<(string SerialNumber, ISlot Slot)>(slots.Count);

            foreach (var slot in slots)
            {
                ISlotInfo? slotInfo = null;
                ITokenInfo? tokenInfo = null;
                try
                {
                    slotInfo = slot.GetSlotInfo();
                    tokenInfo = slot.GetTokenInfo();
                }
                catch (Net.Pkcs11Interop.Common.Pkcs11Exception ex)
                {
                    // slotInfo is still null when GetSlotInfo itself threw, so the log falls back
                    // to "Unknown".
                    var name = slotInfo?.SlotDescription ?? "Unknown";
                    Logger.LogError(ex, "Possibly corrupted device: {SlotId} - {SlotName}", slot.SlotId, name);
                    continue; // Possibly corrupted device
                }
               
                list.Add((tokenInfo.SerialNumber, slot));
            }

            // Each group key is a distinct serial number, which keeps the later ToDictionary keys
            // unique.
            return list.GroupBy(x => x.SerialNumber, x => x.Slot);
        }

        /// <summary>
        /// Finds all IDPrime and token devices.
        /// </summary>
        /// <returns>An list of <see cref="AppPkcsTokenDevice"/> with each element containing a IDPrime and Token slot pair.
        /// IDPrime slot is null if a device does not have one.</returns>
        public async Task<IList<AppPkcsTokenDevice>> GetDevicesAsync()
        {
            // Neither list includes slots without a token present.
            var idPrimeSlots = IDPrimePkcs11.GetSlotList(SlotsType.WithTokenPresent);
            var generalSlots = TokenPkcs11.GetSlotList(SlotsType.WithTokenPresent);

            // Serial number and lists of slots
            var idPrimeDevices = SafeGroupBySerialNumbers(idPrimeSlots);
            // General slots are indexed by serial number for lookup. IDPrime groups drive the
            // loop, so a serial number seen only by the token library yields no device.
            var generalDevices = SafeGroupBySerialNumbers(generalSlots).ToDictionary(x => x.Key);

            // The IDPrime slot count is an upper bound, since every device uses at least one slot.
            var appDevices = new List<AppPkcsTokenDevice>(idPrimeSlots.Count);

            foreach (var devices in idPrimeDevices)
            {
                // Should only be present on index 0 or 1 when iterating through `devices`
                ISlotInfo? tokenSlotInfo = null;
                ISlot? digitalSignatureSlot = null;
                ISlot? tokenSlot = null;
                ISlot? generalSlot = null;

                // A present slot whose description ends with the signature suffix becomes the
                // signature slot, and any other present slot becomes the token slot. If several
                // slots match either case, the last one wins.
                foreach (var slot in devices)
                {
                    var slotInfo = slot.GetSlotInfo();
                    if (slotInfo.SlotFlags.TokenPresent)
                    {
                        if (IsDigitalSignatureSlot(slotInfo))
                        {
                            digitalSignatureSlot = slot;
                            slot.GetTokenInfo();
                        }
                        else
                        {
                            tokenSlotInfo = slotInfo;
                            tokenSlot = slot;
                        }
                    }
                }

                // A general slot is paired only when it has the same serial number and the same
                // SlotId as the IDPrime token slot. Without a token slot, no lookup is made.
                if (generalDevices.TryGetValue(devices.Key, out var group) 
                    && tokenSlot is not null)
                {
                    foreach (var item in group)
                    {
                        if (item.SlotId == tokenSlot?.SlotId)
                        {
                            generalSlot = item;
                            break;
                        }
                    }
                }

                // A device needs both a token slot and a general slot; a missing digital signature
                // slot is passed on as null.
                if (tokenSlot is not null && generalSlot is not null)
                {
                    // This should never be null since it is already checked for
                    // when iterating
                    if (digitalSignatureSlot is null)
                        tokenSlot!.GetTokenInfo();

                    var logger = _loggerFactory.CreateLogger<AppPkcsTokenDevice>();
                    // An empty name requests the default, unnamed options instance.
                    var options = _optionsFactory.Create(string.Empty);
                    Logger.LogInformation("Found device: {DeviceName}", tokenSlotInfo?.SlotDescription ?? "Unknown");

                    // An IDPrime device is NOT a failure if it cannot be found
                    var device = new AppPkcsTokenDevice(tokenSlot!, digitalSignatureSlot, generalSlot!, options, logger)
                    {
                        
                        Name = tokenSlotInfo!.SlotDescription,
                    };

                    // Devices are checked one at a time, each awaited before the next group is
                    // handled.
                    await device.IsInitializedAsync();
                    appDevices.Add(device);
                }
            }

            return appDevices;
        }

        /// <summary>
        /// Releases both loaded libraries, which the slots held by returned devices come from.
        /// </summary>
        public void Dispose()
        {
            IDPrimePkcs11.Dispose();
            TokenPkcs11.Dispose();
        }
    }
}
