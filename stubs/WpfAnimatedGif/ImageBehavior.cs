// Stand-in for the WpfAnimatedGif package, which NuGet does not serve here: only the calls the
// app makes (ImageBehavior.SetAnimatedSource / GetAnimationController, and the controller's
// GotoFrame, Play, Pause and Dispose). WPF's own GIF decoder gives the frames; a dispatcher
// timer steps the Image through them.
using System;
using System.Runtime.CompilerServices;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace WpfAnimatedGif
{
    public static class ImageBehavior
    {
        private static readonly ConditionalWeakTable<Image, ImageAnimationController> Controllers = new ConditionalWeakTable<Image, ImageAnimationController>();

        /// <summary>
        /// Shows the first frame of a GIF source and attaches a controller; null detaches it.
        /// </summary>
        public static void SetAnimatedSource(Image image, ImageSource source)
        {
            if (Controllers.TryGetValue(image, out ImageAnimationController old))
                old.Dispose();
            Controllers.Remove(image);
            image.Source = source;
            if (source is BitmapImage bitmap && bitmap.UriSource != null)
                Controllers.Add(image, new ImageAnimationController(image, new GifBitmapDecoder(bitmap.UriSource, BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames));
        }

        public static ImageAnimationController GetAnimationController(Image image)
        {
            return Controllers.TryGetValue(image, out ImageAnimationController controller) ? controller : null;
        }
    }

    public class ImageAnimationController : IDisposable
    {
        private readonly Image _image;
        private readonly System.Collections.Generic.IList<BitmapFrame> _frames;
        private readonly DispatcherTimer _timer;
        private int _frame;

        internal ImageAnimationController(Image image, System.Collections.Generic.IList<BitmapFrame> frames)
        {
            _image = image;
            _frames = frames;
            _timer = new DispatcherTimer(DispatcherPriority.Render, image.Dispatcher) { Interval = TimeSpan.FromMilliseconds(100) };
            _timer.Tick += (sender, e) => GotoFrame((_frame + 1) % _frames.Count);
        }

        public void GotoFrame(int index)
        {
            _frame = index;
            _image.Source = _frames[index];
            _timer.Interval = TimeSpan.FromMilliseconds(Math.Max(20, FrameDelay_ms(_frames[index])));
        }

        public void Play()
        {
            if (_frames.Count > 1)
                _timer.Start();
        }

        public void Pause()
        {
            _timer.Stop();
        }

        public void Dispose()
        {
            _timer.Stop();
        }

        // The GIF graphic control extension gives each frame's delay in hundredths of a second.
        private static int FrameDelay_ms(BitmapFrame frame)
        {
            object delay = (frame.Metadata as BitmapMetadata)?.GetQuery("/grctlext/Delay");
            return delay is ushort hundredths ? hundredths * 10 : 100;
        }
    }
}
