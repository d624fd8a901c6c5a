/*
 * Wraps a list of media items in a VirtualListAdapter. The adapter maps each item to a
 * MediaDatumWithParent, pairing it with the parent passed as the converter parameter and with its
 * index. The wrapper forwards every IMediaDatum member to the wrapped item and only adds Parent
 * and Index.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using MvvmCross.Platform.Converters;

using CyreTro.Os.App;

namespace Kazoo.Core.ValueConverters
{
    public class MediaMetadataWithParentValueConverter : MvxValueConverter<IList<IMediaDatum>, IList<MediaDatumWithParent>>
    {
        protected override IList<MediaDatumWithParent> Convert(IList<IMediaDatum> value, Type targetType, object parameter, CultureInfo culture)
        {
            // The value must be a VirtualSnapshot and the parameter an IMediaDatum or null; a
            // non-null argument of any other type throws InvalidCastException.
            return new VirtualListAdapter<MediaDatumWithParent, IMediaDatum>(
                (VirtualSnapshot<IMediaDatum>)value,
                (x, index, item) => new MediaDatumWithParent(item, (IMediaDatum)parameter, index));
        }
    }

    public class MediaDatumWithParent : IMediaDatum
    {
        /// <summary>
        /// The wrapped item; enumeration, Id, Type and tag lookups all read from it.
        /// </summary>
        private readonly IMediaDatum iMediaDatum;

        public MediaDatumWithParent(IMediaDatum aMediaDatum, IMediaDatum aParent, int aIndex)
        {
            iMediaDatum = aMediaDatum;

            Parent = aParent;
            Index = aIndex;
        }

        /// <summary>
        /// The same parent object is shared by every item the adapter produces.
        /// </summary>
        public IMediaDatum Parent { get; private set; }

        public int Index { get; private set; }

        // methods to forward implementation of IMediaDatum to iMediaDatum

        public IEnumerator<KeyValuePair<ITag, IMediaValue>> GetEnumerator()
        {
            return iMediaDatum.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return iMediaDatum.GetEnumerator();
        }

        public string Id
        {
            get { return iMediaDatum.Id; }
        }

        public IEnumerable<ITag> Type
        {
            get { return iMediaDatum.Type; }
        }

        public IMediaValue this[ITag index]
        {
            get { return iMediaDatum[index]; }
        }
    }
}
