using System;
using Windows.UI.Composition;
using Windows.UI.Xaml;

namespace myTubeAppCore
{
    /// <summary>Composition animations shared by the app, made on the window's compositor.</summary>
    public class GlobalAnimations
    {
        private static GlobalAnimations current;

        /// <summary>Created on first use, so Window.Current must exist by then.</summary>
        public static GlobalAnimations Current => current ?? (current = new GlobalAnimations(Window.Current.Compositor));

        /// <summary>Fades Opacity to its new value over 250 ms.</summary>
        public CompositionAnimation ImplicitOpacityAnimation { get; }

        private GlobalAnimations(Compositor compositor)
        {
            var opacity = compositor.CreateScalarKeyFrameAnimation();
            opacity.Target = "Opacity";
            opacity.InsertExpressionKeyFrame(1f, "this.FinalValue");
            opacity.Duration = TimeSpan.FromMilliseconds(250);
            ImplicitOpacityAnimation = opacity;
        }
    }
}
