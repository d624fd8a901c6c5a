/*
 * Builds an immutable snapshot of a device's identity and naming, read differently for main and
 * fallback mode, and merges a new snapshot into an older one. In the merge, blank identity fields
 * are filled in, while room, name and software version follow the current device.
 */
using CyreTro.Os;
using CyreTro.Os.App;

namespace teldaBex
{
    internal class ProductInformation : IProductInformation
    {
        /// <summary>
        /// Marks a value that main mode couldn't read because a proxy was missing; the merge treats
        /// it as blank.
        /// </summary>
        internal const string kUnknown = "Unknown";

        private ProductInformation(
            string macAddress,
            string udn,
            string room,
            string name,
            string model,
            string productId,
            string productImage,
            string softwareVersion)
        {
            Udn = udn;
            Room = room;
            Name = name;
            Model = model;
            ProductId = productId;
            MacAddress = macAddress;
            ProductImage = productImage;
            SoftwareVersion = softwareVersion;
        }

        public string Udn { get; }

        public string Room { get; }

        public string Name { get; }

        public string Model { get; }

        public string ProductId { get; }

        public string MacAddress { get; }

        public string ProductImage { get; }

        public string SoftwareVersion { get; }

        /// <summary>
        /// Any device that is not main is read as fallback, and CreateFromFallback asserts that it
        /// really is.
        /// </summary>
        public static IProductInformation FromDevice(IVolkanoDevice device)
        {
            if (device.IsMain)
            {
                return CreateFromMain(device);
            }
            else
            {
                return CreateFromFallback(device);
            }
        }

        /// <summary>
        /// Identity fields keep the earlier value once it is a real value, so a fallback device
        /// reporting empty model or image cannot wipe what main mode supplied. Room, name and
        /// software version always come from the current device.
        /// </summary>
        public static IProductInformation MergeExistingWithDevice(IProductInformation existing, IVolkanoDevice device)
        {
            // For example, an existing Model of "Unknown" and a new Model of "X1" gives "X1",
            // while an existing "X1" and a new empty Model keeps "X1".
            var newInformation = FromDevice(device);

            var udn = ChooseNewIfExistingIsBlank(existing.Udn, newInformation.Udn);
            var mac = ChooseNewIfExistingIsBlank(existing.MacAddress, newInformation.MacAddress);
            var model = ChooseNewIfExistingIsBlank(existing.Model, newInformation.Model);
            var productId = ChooseNewIfExistingIsBlank(existing.ProductId, newInformation.ProductId);
            var productImage = ChooseNewIfExistingIsBlank(existing.ProductImage, newInformation.ProductImage);
            var room = newInformation.Room;
            var name = newInformation.Name;
            var softwareVersion = newInformation.SoftwareVersion;

            return new ProductInformation(mac, udn, room, name, model, productId, productImage, softwareVersion);
        }

        private static string ChooseNewIfExistingIsBlank(string existingValue, string newValue)
        {
            // Null, empty and the kUnknown placeholder count as blank.
            return string.IsNullOrEmpty(existingValue) || existingValue == kUnknown ? newValue : existingValue;
        }

        private static IProductInformation CreateFromMain(IVolkanoDevice device)
        {
            Do.Assert(device.IsMain, "Device is not main. Can't create product information.");

            // A missing device proxy gives kUnknown for these three fields, whereas the product
            // proxy fields below are read directly.
            var mainMacAddress = device.ProxyVolkano?.MacAddress ?? kUnknown;
            var productId = device.ProxyVolkano?.ProductId ?? kUnknown;
            var softwareVersion = device.ProxyVolkano?.SoftwareVersion ?? kUnknown;

            return new ProductInformation(
                mainMacAddress,
                device.Udn,
                device.ProxyProduct.Room.Value,
                device.ProxyProduct.Name.Value,
                device.ProxyProduct.ModelName,
                productId,
                device.ProxyProduct.ProductImageUri,
                softwareVersion
            );
        }

        private static IProductInformation CreateFromFallback(IVolkanoDevice device)
        {
            Do.Assert(device.IsFallback, "Device is not fallback. Can't create product information");

            // In fallback mode the MAC address also fills the room slot, and name, model and image
            // are empty.
            return new ProductInformation(
                device.ProxyVolkano.MacAddress,
                device.Udn,
                device.ProxyVolkano.MacAddress,
                string.Empty,
                string.Empty,
                device.ProxyVolkano.ProductId,
                string.Empty,
                device.ProxyVolkano.SoftwareVersion
            );
        }

        /// <summary>
        /// One shared instance in which every field is an empty string.
        /// </summary>
        public static IProductInformation Empty { get; } = new ProductInformation(
            string.Empty,
            string.Empty,
            string.Empty,
            string.Empty,
            string.Empty,
            string.Empty,
            string.Empty,
            string.Empty);
    }
}
