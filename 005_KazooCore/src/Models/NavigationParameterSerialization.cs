/*
 * Static JSON helpers for navigation parameters. They resolve the MvvmCross IMvxJsonConverter from
 * the Mvx container on every call, so one must be registered beforehand.
 */
using System;
using MvvmCross.Platform;
using MvvmCross.Platform.Platform;

namespace Kazoo.Core.Models
{
    internal static class NavigationParameterSerialization
    {
        public static TNavigationParameters Deserialize<TNavigationParameters>(string aSerializedParameters) where TNavigationParameters : INavigationParameters
        {
            return Mvx.Resolve<IMvxJsonConverter>().DeserializeObject<TNavigationParameters>(aSerializedParameters);
        }

        public static INavigationParameters Deserialize(Type aType, string aSerializedParameters)
        {
            // The as cast yields null when the deserialized object does not implement
            // INavigationParameters.
            return Mvx.Resolve<IMvxJsonConverter>().DeserializeObject(aType, aSerializedParameters) as INavigationParameters;
        }

        public static string Serialize(object aParameters)
        {
            return Mvx.Resolve<IMvxJsonConverter>().SerializeObject(aParameters);
        }
    }
}
