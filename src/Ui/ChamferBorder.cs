using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Mirage.Check.Ui;

/// <summary>
/// A border whose corners are cut diagonally rather than rounded.
///
/// WPF's Border cannot do this: its shape is a rounded rectangle. This keeps
/// the same property names, so a panel declared as <c>ChamferBorder</c> reads
/// like the <c>Border</c> it replaces while drawing the outline along the cut
/// edge instead of around a box.
/// </summary>
public sealed class ChamferBorder : Decorator
{
    /// <summary>
    /// Changing the cut only reshapes the clip and outline, not the size, so arrange and render are
    /// enough.
    /// </summary>
    public static readonly DependencyProperty CutProperty =
        DependencyProperty.Register(nameof(Cut), typeof(double), typeof(ChamferBorder),
            new FrameworkPropertyMetadata(8.0,
                FrameworkPropertyMetadataOptions.AffectsArrange |
                FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty BackgroundProperty =
        Panel.BackgroundProperty.AddOwner(typeof(ChamferBorder),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty BorderBrushProperty =
        Border.BorderBrushProperty.AddOwner(typeof(ChamferBorder),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));
    /// <summary>
    /// A single double rather than a Thickness, because the ring is inset evenly on all sides,
    /// diagonals included.
    /// </summary>
    public static readonly DependencyProperty BorderThicknessProperty =
        DependencyProperty.Register(nameof(BorderThickness), typeof(double), typeof(ChamferBorder),
            new FrameworkPropertyMetadata(0.0,
                FrameworkPropertyMetadataOptions.AffectsMeasure |
                FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty PaddingProperty =
        Border.PaddingProperty.AddOwner(typeof(ChamferBorder),
            new FrameworkPropertyMetadata(default(Thickness), FrameworkPropertyMetadataOptions.AffectsMeasure));

    /// <summary>How far, in device-independent pixels, the corner is cut.</summary>
    public double Cut
    {
        get => (double)GetValue(CutProperty);
        set => SetValue(CutProperty, value);
    }

    public Brush? Background
    {
        get => (Brush?)GetValue(BackgroundProperty);
        set => SetValue(BackgroundProperty, value);
    }

    public Brush? BorderBrush
    {
        get => (Brush?)GetValue(BorderBrushProperty);
        set => SetValue(BorderBrushProperty, value);
    }

    public double BorderThickness
    {
        get => (double)GetValue(BorderThicknessProperty);
        set => SetValue(BorderThicknessProperty, value);
    }

    public Thickness Padding
    {
        get => (Thickness)GetValue(PaddingProperty);
        set => SetValue(PaddingProperty, value);
    }

    /// <summary>The outer outline, offset by <paramref name="inset"/> inward.</summary>
    internal static StreamGeometry Shape(double w, double h, double c, double inset = 0)
    {
        // The cut is clamped to half the shorter side so opposite cuts cannot cross; a 40 by 10
        // panel with Cut 8 gets a cut of 5.
        c = Math.Max(0, Math.Min(c, Math.Min(w, h) / 2));
        var g = new StreamGeometry();
        using (var ctx = g.Open())
        {
            double x0 = inset, y0 = inset, x1 = w - inset, y1 = h - inset;
            // Insetting a 45 degree edge by t moves its ends along the sides by t times tan 22.5°,
            // while the inset corner moves by t, so the cut is t times (1 - tan 22.5°), about
            // 0.5858 t, shorter and the inner edge stays parallel to the outer one, t inside it.
            double cut = Math.Max(0, c - inset * 0.5858);
            ctx.BeginFigure(new Point(x0 + cut, y0), isFilled: true, isClosed: true);
            ctx.LineTo(new Point(x1 - cut, y0), isStroked: true, isSmoothJoin: false);
            ctx.LineTo(new Point(x1, y0 + cut), isStroked: true, isSmoothJoin: false);
            ctx.LineTo(new Point(x1, y1 - cut), isStroked: true, isSmoothJoin: false);
            ctx.LineTo(new Point(x1 - cut, y1), isStroked: true, isSmoothJoin: false);
            ctx.LineTo(new Point(x0 + cut, y1), isStroked: true, isSmoothJoin: false);
            ctx.LineTo(new Point(x0, y1 - cut), isStroked: true, isSmoothJoin: false);
            ctx.LineTo(new Point(x0, y0 + cut), isStroked: true, isSmoothJoin: false);
        }
        g.Freeze();
        return g;
    }

    protected override Size MeasureOverride(Size constraint)
    {
        var pad = Padding;
        double t = BorderThickness;
        var inner = new Size(Math.Max(0, constraint.Width - pad.Left - pad.Right - 2 * t),
                             Math.Max(0, constraint.Height - pad.Top - pad.Bottom - 2 * t));
        // With no child the border still asks for room for its padding and line.
        if (Child == null) return new Size(pad.Left + pad.Right + 2 * t, pad.Top + pad.Bottom + 2 * t);
        Child.Measure(inner);
        return new Size(Child.DesiredSize.Width + pad.Left + pad.Right + 2 * t,
                        Child.DesiredSize.Height + pad.Top + pad.Bottom + 2 * t);
    }

    protected override Size ArrangeOverride(Size size)
    {
        var pad = Padding;
        double t = BorderThickness;
        Child?.Arrange(new Rect(pad.Left + t, pad.Top + t,
            Math.Max(0, size.Width - pad.Left - pad.Right - 2 * t),
            Math.Max(0, size.Height - pad.Top - pad.Bottom - 2 * t)));
        // The clip is rebuilt on each arrange so a child drawing to its corners cannot spill past
        // the cut edges.
        Clip = Shape(size.Width, size.Height, Cut, 0);
        return size;
    }

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        if (w <= 0 || h <= 0) return;
        var stroke = BorderBrush;
        if (stroke != null && BorderThickness > 0)
        {
            // The border is a ring between the outline and the outline inset
            // by the thickness, so the line stays even around the diagonal
            // corners.
            var ring = new GeometryGroup { FillRule = FillRule.EvenOdd };
            ring.Children.Add(Shape(w, h, Cut, 0));
            ring.Children.Add(Shape(w, h, Cut, BorderThickness));
            ring.Freeze();
            dc.DrawGeometry(stroke, null, ring);
            var fill = Background;
            // The background fills only inside the ring, so a translucent border is not drawn over
            // the fill.
            if (fill != null) dc.DrawGeometry(fill, null, Shape(w, h, Cut, BorderThickness));
        }
        else if (Background != null)
            dc.DrawGeometry(Background, null, Shape(w, h, Cut, 0));
    }
}
