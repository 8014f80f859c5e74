// Stand-in for WpfAnimatedGif.ImageBehavior (the WpfAnimatedGif package is not served here):
// SetAnimatedSource shows the image in the Image control, without animating its frames.
using System.Windows.Controls;
using System.Windows.Media;

namespace WpfAnimatedGif
{
    public static class ImageBehavior
    {
        public static void SetAnimatedSource(Image obj, ImageSource value)
        {
            obj.Source = value;
        }
    }
}
