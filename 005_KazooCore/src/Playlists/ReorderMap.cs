/*
 * Holds a reorder request: the object to insert after and the selected uint values, both settable
 * after construction.
 */
using System.Collections.Generic;


namespace Kazoo.Core.Playlists
{
    public class ReorderMap
    {
        public ReorderMap(object aInsertAfter, IList<uint> aSelected)
        {
            InsertAfter = aInsertAfter;
            Selected = aSelected;
        }

        public object InsertAfter { get; set; }
        public IList<uint> Selected { get; set; }
    }
}
