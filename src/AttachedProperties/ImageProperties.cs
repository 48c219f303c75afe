/*
 * Attached properties that show a vector Drawing in an Image and can recolor it. Setting either
 * Drawing or ForegroundBrush reruns SetSource, so the two can be set in any order. Nothing changes
 * until Drawing is non-null. SetSource wraps the drawing in a DrawingImage, reusing the image's
 * current one when there is one. Before that, it walks the drawing tree and replaces solid-colour
 * brushes with the foreground brush.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace zaldeRia.Setup.AttachedProperties
{
    public static class ImageProperties
    {
        public static readonly DependencyProperty DrawingProperty =
            DependencyProperty.RegisterAttached("Drawing",
                typeof(Drawing),
                typeof(Image), new PropertyMetadata(null, (d, e) => SetSource((Image)d)));

        private static void SetSource(Image image)
        {
            var drawing = GetDrawing(image);
            // Setting Drawing to null keeps the previous Source instead of clearing it.
            if (drawing == null)
                return;

            var imageSource = image.Source as DrawingImage ?? new DrawingImage();

            var foregroundBrush = GetForegroundBrush(image);
            if (foregroundBrush != null)
            {
                // The brush is set on the given drawing itself, not on a copy. The change is
                // visible wherever that drawing is used, and it stays after ForegroundBrush is
                // cleared.
                SetBrush(drawing, foregroundBrush);
            }

            imageSource.Drawing = drawing;
            image.Source = imageSource;
        }

        /// <summary>
        /// Recurses through groups and replaces only SolidColorBrush fills. Gradient fills and null
        /// brushes are kept. Any drawing type other than a group or a geometry drawing throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        private static void SetBrush(Drawing drawing, Brush foregroundBrush)
        {
            switch (drawing)
            {
                case DrawingGroup drawingGroup:
                    foreach (var innerDrawing in drawingGroup.Children)
                    {
                        SetBrush(innerDrawing, foregroundBrush);
                    }

                    break;

                case GeometryDrawing geometryDrawing:

                    if (!(geometryDrawing.Brush is SolidColorBrush))
                        break;

                    geometryDrawing.SetValue(GeometryDrawing.BrushProperty, foregroundBrush);

                    break;

                default:

                    throw new ArgumentOutOfRangeException(nameof(drawing));
            }
        }

        public static Drawing GetDrawing(UIElement element)
        {
            return (Drawing) element.GetValue(DrawingProperty);
        }

        public static void SetDrawing(UIElement element, Drawing value)
        {
            element.SetValue(DrawingProperty, value);
        }

        public static readonly DependencyProperty ForegroundBrushProperty =
            DependencyProperty.RegisterAttached("ForegroundBrush",
                typeof(Brush),
                typeof(Image), new PropertyMetadata(null, (d, e) => SetSource((Image)d)));

        public static Brush GetForegroundBrush(UIElement element)
        {
            return (Brush) element.GetValue(ForegroundBrushProperty);
        }

        public static void SetForegroundBrush(UIElement element, Brush value)
        {
            element.SetValue(ForegroundBrushProperty, value);
        }
    }
}
