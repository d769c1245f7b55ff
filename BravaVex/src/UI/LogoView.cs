/*
 * Reads the embedded SVG logo once into a list of coloured figures and paints them, scaled to the
 * control's height and centred across its width. ReadLogo picks out one regex match per letter
 * group and hands its path data and translate to PathFrom, which builds a GraphicsPath in the
 * logo's shared coordinates. OnPaint unions all figure bounds to get one scale for the whole
 * wordmark. A null colour in the list means the letter is painted with the current control-text
 * colour.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Eto.Drawing;
using Eto.Forms;


namespace BravaVex.UI;

/// <summary>Draws the wordmark from the embedded logo: each letter in its own
/// colour, the black ones in the theme's foreground.</summary>
public sealed class LogoView : Drawable
{
    private const float Pad = 6;

    public LogoView()
    {
        Height = 34;
        ToolTip = "Northgate Studio";
        // Scale and centring depend on Width and Height, so any resize needs a repaint.
        SizeChanged += (_, _) => Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var letters = Letters.Value;
        // The list is empty when the resource is missing or nothing matches; returning here also
        // keeps Aggregate from running on an empty sequence, which would throw.
        if (letters.Count == 0)
            return;
#pragma warning disable CA1416
        var all = letters.Select(l => l.Figure.Bounds).Aggregate(RectangleF.Union);
#pragma warning restore CA1416
        // With Height 34 and Pad 6 the letters get 22 pixels, so a logo whose bounds are 110 units
        // tall draws at scale 0.2.
        var scale = (Height - 2 * Pad) / all.Height;

        var g = e.Graphics;
        g.AntiAlias = true;
        g.SaveTransform();
        // The transforms apply innermost last: shift the logo's own origin to zero, scale it, then
        // place it in pixels; Max keeps the left pad when the scaled logo is wider than the
        // control.
        g.TranslateTransform(Math.Max(Pad, (Width - all.Width * scale) / 2), Pad);
        g.ScaleTransform(scale);
        g.TranslateTransform(-all.X, -all.Y);
        foreach (var (fill, figure) in letters)
#pragma warning disable CA1416
            g.FillPath(fill ?? SystemColors.ControlText, figure);
#pragma warning restore CA1416
        g.RestoreTransform();
    }

    private static List<(Color? Fill, GraphicsPath Figure)> ReadLogo()
    {
        var letters = new List<(Color?, GraphicsPath)>();
        using var stream = typeof(LogoView).Assembly.GetManifestResourceStream("BravaVex.Resources.Logo.svg");
        if (stream is null)
            return letters;
        var svg = new StreamReader(stream).ReadToEnd();
        // Each letter sits in a group carrying its fill and the translate that
        // places it; its figure is a single path in that space.
        var pattern = new Regex("<g fill=\"(?<fill>#[0-9a-fA-F]{6})\"[^>]*>\\s*<g transform=\"translate\\((?<x>[-\\d.]+),\\s*(?<y>[-\\d.]+)\\)\">\\s*<g>\\s*<path d=\"(?<d>[^\"]+)\"");
        foreach (Match group in pattern.Matches(svg))
        {
            var fill = Color.Parse(group.Groups["fill"].Value);
            // Black would vanish on a dark theme, so it takes the theme's foreground instead.
            var black = fill.R is 0 && fill.G is 0 && fill.B is 0;
            // Storing null rather than black lets the foreground be chosen at paint time, so a
            // theme change is followed on the next paint.
            letters.Add((black ? null : fill, PathFrom(
                group.Groups["d"].Value,
                Number(group.Groups["x"].Value),
                Number(group.Groups["y"].Value))));
        }
        return letters;
    }

#pragma warning disable CA1416
    private static GraphicsPath PathFrom(string d, float dx, float dy)
    {
        var path = new GraphicsPath { FillMode = FillMode.Winding };
        // Only the absolute M, L, C and Z commands and plain numbers become tokens; each number
        // keeps its sign.
        var tokens = Regex.Matches(d, @"[MLCZ]|-?[\d.]+").Select(t => t.Value).ToList();
        // Reads two consecutive tokens as x and y and adds the group's translate, so every letter
        // lands in one shared space.
        PointF Point(int i) => new(Number(tokens[i]) + dx, Number(tokens[i + 1]) + dy);
        var at = PointF.Empty;
        for (int i = 0; i < tokens.Count;)
        {
            switch (tokens[i++])
            {
                // Each M starts its own figure; with winding fill an inner loop reads as a hole
                // only when it runs opposite to the outer one.
                case "M": at = Point(i); path.StartFigure(); path.MoveTo(at.X, at.Y); i += 2; break;
                case "L": at = Point(i); path.LineTo(at.X, at.Y); i += 2; break;
                case "C":
                    // C takes six numbers, two control points then the end, and starts from the
                    // current point: from (0,0), "C 1 2 3 4 5 6" gives a curve through control
                    // points (1,2) and (3,4) to (5,6), before the offset.
                    var end = Point(i + 4);
                    path.AddBezier(at, Point(i), Point(i + 2), end);
                    at = end;
                    i += 6;
                    break;
                case "Z": path.CloseFigure(); break;
            }
        }
        return path;
    }
#pragma warning restore CA1416

    /// <summary>
    /// The invariant culture keeps '.' as the decimal point whatever the user's locale.
    /// </summary>
    private static float Number(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    /// <summary>
    /// Parsed on first use and shared by every LogoView.
    /// </summary>
    private static readonly Lazy<List<(Color? Fill, GraphicsPath Figure)>> Letters = new(ReadLogo);
}
