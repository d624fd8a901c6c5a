/*
 * Looks up a Type by name with Type.GetType, which returns null when no type matches.
 */
using System;

namespace Kazoo.Core.Models
{
    internal class ViewModelTypeMapping : IViewModelTypeMapping
    {
        public Type GetType(string aTypeName)
        {
            return Type.GetType(aTypeName);
        }
    }
}
