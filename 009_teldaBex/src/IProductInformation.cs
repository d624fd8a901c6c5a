/*
 * Descriptive product details as strings: identity, room, name, model, image and software version.
 */
using CyreTro.Os;

namespace teldaBex
{
	public interface IProductInformation
	{
		string Udn { get; }

		string Room { get; }

		string Name { get; }

		string Model { get; }

		string ProductId { get; }

		string MacAddress { get; }

		string ProductImage { get; }

		string SoftwareVersion { get; }
	}
}
