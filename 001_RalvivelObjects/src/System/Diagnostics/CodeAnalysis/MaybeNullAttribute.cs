#if !NET

namespace System.Diagnostics.CodeAnalysis
{
    // https://github.com/dotnet/runtime/issues/44979
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property | AttributeTargets.Parameter | AttributeTargets.ReturnValue, AllowMultiple = true, Inherited = false)]
    sealed class MaybeNullAttribute : Attribute { }
}
#endif
