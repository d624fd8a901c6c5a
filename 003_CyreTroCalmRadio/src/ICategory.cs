namespace CyreTro.CalmRadio
{

    /// <inheritdoc />
    public interface ICategory
    {

        /// <summary>
        /// Gets or sets the category id.
        /// </summary>
        string Id { get; set; }

        /// <summary>
        /// Gets or sets the category name.
        /// </summary>
        string Name { get; set; }

        /// <summary>
        /// Gets or sets the category image.
        /// </summary>
        string Image { get; set; }
    }
}
