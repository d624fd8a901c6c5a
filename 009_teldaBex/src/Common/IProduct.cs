/*
 * Common face of a product: fixed identity strings plus watchable availability and product
 * information.
 */
using teldaBex;
using CyreTro.Os.App;

namespace teldaBex.Common
{
	public interface IProduct
	{
		string MacAddress { get; }

		string ProductId { get; }

		IWatchable<bool> IsDeviceAvailable { get; }

		IWatchable<IProductInformation> ProductInformation { get; }
	}
}
