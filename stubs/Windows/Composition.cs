// Stand-in for the Windows platform: Windows.UI.Composition visuals, brushes and animations as plain holders.
using System;
using System.Collections.Generic;
using System.Numerics;

namespace Windows.UI.Composition
{
    public enum CompositionStretch { Fill, Uniform, UniformToFill }

    public interface ICompositionSurface { }

    public partial class CompositionObject
    {
        public Compositor Compositor { get; internal set; }
    }

    public partial class Compositor
    {
        T Make<T>(T o) where T : CompositionObject
        {
            o.Compositor = this;
            return o;
        }

        public SpriteVisual CreateSpriteVisual() => Make(new SpriteVisual());
        public CompositionSurfaceBrush CreateSurfaceBrush(ICompositionSurface surface) => Make(new CompositionSurfaceBrush { Surface = surface });
        public ImplicitAnimationCollection CreateImplicitAnimationCollection() => new ImplicitAnimationCollection();
        public ScalarKeyFrameAnimation CreateScalarKeyFrameAnimation() => Make(new ScalarKeyFrameAnimation());
        internal Visual CreateVisual() => Make(new Visual());
    }

    public partial class Visual : CompositionObject
    {
        public float Opacity { get; set; } = 1;
        public Vector2 Size { get; set; }
        public bool IsVisible { get; set; } = true;
        public ImplicitAnimationCollection ImplicitAnimations { get; set; }
    }

    public partial class SpriteVisual : Visual
    {
        public CompositionBrush Brush { get; set; }
    }

    public partial class CompositionBrush : CompositionObject { }

    public partial class CompositionSurfaceBrush : CompositionBrush
    {
        public CompositionStretch Stretch { get; set; }
        public ICompositionSurface Surface { get; set; }
    }

    public partial class ImplicitAnimationCollection : Dictionary<string, CompositionAnimation> { }

    public partial class CompositionAnimation : CompositionObject
    {
        public string Target { get; set; }
    }

    public partial class KeyFrameAnimation : CompositionAnimation
    {
        public TimeSpan Duration { get; set; } = TimeSpan.FromSeconds(1);
        /// <summary>
        /// The key frame is discarded in this stub; the platform stores it and plays it when the
        /// animation runs.
        /// </summary>
        public void InsertExpressionKeyFrame(float normalizedProgressKey, string value) { }
    }

    public partial class ScalarKeyFrameAnimation : KeyFrameAnimation { }
}
