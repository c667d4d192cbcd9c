/*
 * Swaps an Image between an animated GIF and a still picture, each looked up by resource key
 * through a window, using WpfAnimatedGif. Every failure, including a missing resource or a missing
 * animation controller, returns false instead of throwing.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using WpfAnimatedGif;

namespace XamlWindow
{
    public static class Gif
    {
        public static bool StartFrom1stFrame(Window AnimationResourceScopeWindow, string AnimationResourceName, ref Image ImageControl)
        {
            try
            {
                // Clears any still picture before the animated source is attached; playback is
                // then rewound to frame 0 and started.
                ImageControl.Source = null;
                ImageBehavior.SetAnimatedSource(ImageControl, (System.Windows.Media.ImageSource)AnimationResourceScopeWindow.FindResource(AnimationResourceName));
                var animController = ImageBehavior.GetAnimationController(ImageControl);
                if (animController == null) { throw new Exception("GIF assigning is failed"); }
                animController.GotoFrame(0);
                animController.Play();
            }
            catch { return false; }

            return true;
        }

        public static bool EndAndDrawStoppedImage(Window StoppedImageResourceScopeWindow, string StoppedImageResourceName, ref Image ImageControl)
        {
            try
            {
                var animController = ImageBehavior.GetAnimationController(ImageControl);
                if (animController != null)
                {
                    // The animation is paused, rewound and disposed, and its source removed, so
                    // the static Source assigned next is what the Image shows.
                    animController.Pause();
                    animController.GotoFrame(0);
                    animController.Dispose();
                }

                ImageBehavior.SetAnimatedSource(ImageControl, null);
                ImageControl.Source = (System.Windows.Media.ImageSource)StoppedImageResourceScopeWindow.FindResource(StoppedImageResourceName);
            }
            catch { return false; }

            return true;
        }
    }
}
