/*
 * Holds a read-only description of an HID device and gives it value equality: two instances are
 * equal when name, path, vendor ID and product ID all match, and their hash codes then agree, so
 * they can serve as dictionary keys or in set comparisons.
 */
using System;

namespace VelbeFen.Communication
{
    /// <summary>
    /// This structure remembers the product name, system-path and USB identification of a HID device, e.g. an USBTin.
    /// </summary>
    public class HidDevice
    {
        public string Name { get; private set; }
        public string Path { get; private set; }
        public int VendorId { get; private set; }
        public int ProductId { get; private set; }

        public HidDevice(string name, string path, int vendorId, int productId)
        {
            Name = name;
            Path = path;
            VendorId = vendorId;
            ProductId = productId;
        }

        public override bool Equals(object obj)
        {
            return obj is HidDevice && this == (HidDevice)obj;
        }

        public static bool operator ==(HidDevice x, HidDevice y)
        {
            // ReferenceEquals is used instead of == so these null checks do not call this operator
            // again and recurse.
            if (ReferenceEquals(x, null))
                return ReferenceEquals(y, null);

            if (ReferenceEquals(y, null))
                return ReferenceEquals(x, null);

            return x.Name == y.Name && x.Path == y.Path && x.VendorId == y.VendorId && x.ProductId == y.ProductId;
        }
        
        public static bool operator !=(HidDevice x, HidDevice y)
        {
            return !(x == y);
        }

        public override int GetHashCode()
        {
            // Built from the same four values compared in ==, so equal devices always hash alike.
            return Tuple.Create(Name, Path, VendorId, ProductId).GetHashCode();
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
