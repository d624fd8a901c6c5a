/*
 * Exception type with only a parameterless constructor and no extra data.
 */
using System;
namespace CyreTro.Qobuz
{
    public class UnauthenticatedSessionException : Exception
    {
        public UnauthenticatedSessionException() {}
    }
}
