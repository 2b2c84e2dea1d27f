// Stand-in for MaterialDesignThemes' PackIcon, which NuGet does not serve here: an icon drawn in its
// Foreground from the path data of the served Material.Icons package.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using Material.Icons;

[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]

namespace MaterialDesignThemes.Wpf
{
    /// <summary>The icons that TelleRen's screens use, named as in Material.Icons.</summary>
    public enum PackIconKind
    {
        ChevronDown,
        ChevronUp,
        Loading,
        WindowMinimize,
        Close,
        Star,
        StarOutline
    }

    public class PackIcon : Control
    {
        public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
            nameof(Kind), typeof(PackIconKind), typeof(PackIcon),
            new FrameworkPropertyMetadata(PackIconKind.ChevronDown, FrameworkPropertyMetadataOptions.AffectsRender));

        public PackIconKind Kind
        {
            get { return (PackIconKind)GetValue(KindProperty); }
            set { SetValue(KindProperty, value); }
        }

        protected override void OnRender(DrawingContext dc)
        {
            // The whole box takes clicks, not only the drawn strokes.
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
            var kind = (MaterialIconKind)Enum.Parse(typeof(MaterialIconKind), Kind.ToString());
            var geometry = Geometry.Parse(MaterialIconDataProvider.GetData(kind)).Clone();
            // Material icons are drawn on a 24 x 24 canvas.
            geometry.Transform = new ScaleTransform(RenderSize.Width / 24, RenderSize.Height / 24);
            dc.DrawGeometry(Foreground, null, geometry);
        }
    }
}
