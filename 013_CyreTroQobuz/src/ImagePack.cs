/*
 * Holds one image in several sizes, from thumbnail up to mega, plus a back image, all as strings.
 */
namespace CyreTro.Qobuz
{
    class ImagePack : IImagePack
    {
        public string Thumbnail { get; set; }
        public string Small { get; set; }
        public string Medium { get; set; }
        public string Large { get; set; }
        public string ExtraLarge { get; set; }
        public string Mega { get; set; }
        public string Back { get; set; }
    }
}
