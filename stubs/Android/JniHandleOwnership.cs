// Stand-in for Android.Runtime.JniHandleOwnership: how a wrapped Java reference is owned.
namespace Android.Runtime
{
    public enum JniHandleOwnership
    {
        DoNotTransfer = 0,
        TransferLocalRef = 1,
        TransferGlobalRef = 2,
    }
}
