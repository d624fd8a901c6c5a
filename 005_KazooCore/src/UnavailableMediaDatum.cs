/*
 * Provides a shared placeholder datum named "Unavailable", created on first read; the setter can
 * replace it, for example with one built through the internal constructor, which also sets the
 * audio title tag to "Unavailable".
 */
using CyreTro.Os.App;

namespace Kazoo.Core
{
    public class UnavailableMediaDatum : MediaDatum
    {
        private static IMediaDatum iInstance;

        private UnavailableMediaDatum()
            : base("Unavailable")
        {
        }

        internal UnavailableMediaDatum(ITagManager aTagManager)
            :this()
        {
            base.Add(aTagManager.Audio.Title, "Unavailable");
        }

        static public IMediaDatum Instance
        {
            get
            {
                if(iInstance == null)
                {
                    iInstance = new UnavailableMediaDatum();
                }
                return iInstance;
            }
            set
            {
                iInstance = value;
            }
        }
    }
}
