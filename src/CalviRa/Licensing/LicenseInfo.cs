using System;

namespace CalviRa.Licensing;

/// <summary>
/// Decoded license state presented to the rest of the app.
/// </summary>
public sealed record LicenseInfo(
    LicenseProduct Product,
    byte Tier,
    byte MaxDevices,
    DateOnly Issued,
    DateOnly? Expires,
    uint Serial)
{
    public bool IsExpired(DateOnly today)
    {
        if (Expires is DateOnly expires)
        {
            // The expiry day itself still counts as valid.
            return today > expires;
        }
        // A license without an expiry date never expires.
        return false;
    }
}
