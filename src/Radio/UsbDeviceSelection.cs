/*
 * Picks the CAT adapter from the listed USB devices, optionally narrowed to one vendor and product
 * ID.
 */
namespace qrvCAT.Radio;

public sealed record UsbDeviceIdentity(string Name, int VendorId, int ProductId);
public sealed class UsbAccessException(string message) : Exception(message);

public static class UsbDeviceSelection
{
    public static UsbDeviceIdentity? Select(
        IReadOnlyList<UsbDeviceIdentity> devices,
        string? savedName,
        int vendorId = -1,
        int productId = -1)
    {
        // Filtering needs both IDs to be 0 or above; the default of -1 keeps every device.
        var candidates = vendorId >= 0 && productId >= 0
            ? devices.Where(d => d.VendorId == vendorId && d.ProductId == productId).ToArray()
            : devices.ToArray();
        // An exact saved-name match wins even among several candidates; otherwise a single
        // candidate is returned, none gives null, and two or more throw.
        var saved = candidates.FirstOrDefault(d => d.Name == savedName);
        if (saved is not null)
            return saved;
        if (candidates.Length == 1)
            return candidates[0];
        if (candidates.Length == 0)
            return null;
        throw new UsbAccessException("More than one matching USB adapter is connected. Select the CAT device in Settings before connecting.");
    }
}
