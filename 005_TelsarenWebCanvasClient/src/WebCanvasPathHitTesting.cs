/*
 * Flattens canvas path commands into polygons and tests whether a point lies inside them by
 * even-odd ray crossing. MoveTo starts a new polygon, while line, curve and arc commands append
 * points to the current one, with the shared last point carrying the pen position between
 * commands. Crossings are counted across all polygons together, so overlapping subpaths cancel
 * each other out.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Telsaren.WebCanvas.Client;

// Small Canvas path hit-testing approximation.
// It is not a standards-complete Path2D engine.
internal static class WebCanvasPathHitTesting
{
    /// <summary>
    /// An empty command list yields no polygons and returns false; non-arc commands before any
    /// MoveTo are ignored because there is no current polygon.
    /// </summary>
    public static bool ContainsPoint(this IReadOnlyList<WebCanvasPathCommand> commands, double x, double y)
    {
        var polygons = new List<List<(double X, double Y)>>();
        List<(double X, double Y)>? current = null;
        var last = (X: 0d, Y: 0d);

        foreach (var command in commands)
        {
            var values = command.Values;
            switch (command.Kind)
            {
                case WebCanvasPathCommandKind.MoveTo:
                    current = new() { (values[0], values[1]) };
                    polygons.Add(current);
                    last = current[0];
                    break;
                case WebCanvasPathCommandKind.LineTo:
                    if (current is not null)
                    {
                        last = (values[0], values[1]);
                        current.Add(last);
                    }
                    break;
                case WebCanvasPathCommandKind.QuadraticTo:
                    if (current is not null)
                    {
                        // The start is captured because last is overwritten in the loop; sampling
                        // begins at step 1 since t = 0 would repeat the start point already in the
                        // polygon.
                        var start = last;
                        const int steps = 24;
                        for (var step = 1; step <= steps; step++)
                        {
                            var t = step / (double)steps;
                            var mt = 1 - t;
                            last = (
                                mt * mt * start.X + 2 * mt * t * values[0] + t * t * values[2],
                                mt * mt * start.Y + 2 * mt * t * values[1] + t * t * values[3]);
                            current.Add(last);
                        }
                    }
                    break;
                case WebCanvasPathCommandKind.CubicTo:
                    if (current is not null)
                    {
                        var start = last;
                        const int steps = 32;
                        for (var step = 1; step <= steps; step++)
                        {
                            var t = step / (double)steps;
                            var mt = 1 - t;
                            last = (
                                mt * mt * mt * start.X + 3 * mt * mt * t * values[0] + 3 * mt * t * t * values[2] + t * t * t * values[4],
                                mt * mt * mt * start.Y + 3 * mt * mt * t * values[1] + 3 * mt * t * t * values[3] + t * t * t * values[5]);
                            current.Add(last);
                        }
                    }
                    break;
                case WebCanvasPathCommandKind.Arc:
                    // An arc with no preceding MoveTo starts a polygon itself; the reference check
                    // keeps a polygon from being added twice when several arcs follow each other.
                    current ??= [];
                    if (!polygons.Contains(current))
                    {
                        polygons.Add(current);
                    }
                    // Delta is normalized so counterclockwise sweeps are negative and clockwise
                    // sweeps positive, e.g. start 0, end π/2, counterclockwise gives π/2 − 2π =
                    // −3π/2.
                    var delta = values[4] - values[3];
                    if (command.CounterClockwise && delta > 0)
                    {
                        delta -= Math.PI * 2;
                    }
                    if (!command.CounterClockwise && delta < 0)
                    {
                        delta += Math.PI * 2;
                    }
                    // One segment per π/16 radians, at least 4: −3π/2 gives 24 segments and a full
                    // circle gives 32.
                    var segments = Math.Max(4, (int)Math.Ceiling(Math.Abs(delta) / (Math.PI / 16)));
                    // Step 0 adds the arc's start point, which joins it to the previous point with
                    // a straight edge.
                    for (var step = 0; step <= segments; step++)
                    {
                        var angle = values[3] + delta * step / segments;
                        last = (values[0] + Math.Cos(angle) * values[2], values[1] + Math.Sin(angle) * values[2]);
                        current.Add(last);
                    }
                    break;
            }
        }

        var inside = false;
        foreach (var polygon in polygons)
        {
            for (var index = 0; index < polygon.Count; index++)
            {
                // For index 0 the previous vertex wraps to the last one, which closes each polygon
                // implicitly.
                var previous = (index + polygon.Count - 1) % polygon.Count;
                // An edge counts only if it straddles the horizontal line through y, so the
                // divisor is never zero, and if x is left of the crossing, which casts the ray to
                // the right.
                if (polygon[index].Y > y != polygon[previous].Y > y
                    && x < (polygon[previous].X - polygon[index].X) * (y - polygon[index].Y) / (polygon[previous].Y - polygon[index].Y) + polygon[index].X)
                {
                    inside = !inside;
                }
            }
        }

        return inside;
    }
}
