// Stand-in for Android.OS.Bundle: the saved state handed to the activity callbacks (carries nothing here).
namespace Android.OS
{
    public class Bundle
    {
    }
}
