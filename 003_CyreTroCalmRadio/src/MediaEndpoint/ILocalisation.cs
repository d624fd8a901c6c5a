namespace CyreTro.CalmRadio.MediaEndpoint
{
    /// <summary>
    /// The texts of the Calm Radio endpoint. Its categories and channels carry the service's own names
    /// and its two tab names are fixed, so it has no members.
    /// </summary>
    public interface ILocalisation
    {
    }
}
