/*
 * Flags enum over the ETCK link bits as ulong, so raw statuses cast directly. Because NotPresent
 * is zero, HasFlag(NotPresent) always returns true.
 */
using System;

namespace EnrollmentApp.Core.Pkcs.Vendor;

[Flags]
public enum LinkModeFlags : ulong
{
    NotPresent = ETCK.ETCK_PIN_LINK_NOT_PRESENT,
    PresentOK = ETCK.ETCK_PIN_LINK_PRESENT_OK,
    AdminBroken = ETCK.ETCK_PIN_LINK_ADMIN_BROKEN,
    UserBroken = ETCK.ETCK_PIN_LINK_USER_BROKEN,
    StateLinked = ETCK.ETCK_PIN_LINK_STATE_LINKED,
    StateRemoving = ETCK.ETCK_PIN_LINK_STATE_REMOVING,
    UserMissing = ETCK.ETCK_PIN_LINK_USER_MISSING
}
