namespace CalviRa.Licensing;

/// <summary>The product a key is for; the value is the product byte of the key.</summary>
public enum LicenseProduct : byte
{
    PcOptimizer = 1,
    DataRecovery = 2,
}
