namespace CyreTro.Os.App
{
    /// <summary>A product on the network as the registration service knows it.</summary>
    public interface ITopologyRegistration
    {
        string Udn { get; }
        string Room { get; }
        string Name { get; }
        string ModelName { get; }
        string ProductId { get; }
    }
}
