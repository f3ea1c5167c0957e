/*
 * Draws named line icons with GDI+ by mapping a 24 by 24 design grid onto the largest centered
 * square that fits the target rectangle, then picking the shapes for the name in a switch. The
 * graphics state is saved before the transform and smoothing changes and restored afterwards, so
 * callers keep their own settings. A single rounded-cap pen and a solid brush of the same color
 * are shared by every case; all coordinates and the stroke width are grid units that the scale
 * transform turns into pixels. Any name the switch does not list, null included, draws a plain
 * circle.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace CalroZo
{
    /// <summary>
    /// Minimal ikon seti: çizgi ikonlarını GDI+ ile verilen renk ve stroke kalınlığını alarak çiziyoruz.
    /// Bilinmeyen ad için boş daire.
    /// </summary>
    public static class Icons
    {
        /// <summary>
        /// Stroke defaults to 1.9 grid units, and because the pen is applied under the scale
        /// transform its pixel width grows with the icon: a 36 pixel square gives u = 1.5 and a
        /// stroke of about 2.85 pixels.
        /// </summary>
        public static void Draw(Graphics g, string name, RectangleF r, Color c, float stroke = 1.9f)
        {
            // The saved state is restored only after the switch finishes, which undoes the
            // translate, scale and smoothing changes made here.
            GraphicsState st = g.Save();
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // 24x24 viewBox ölçeği — her ikonu bu eksende tanımla.
            float u = Math.Min(r.Width, r.Height) / 24f;
            // Centers the square on the longer axis: for r = (10, 20, 48, 36), u = 36 / 24 = 1.5,
            // the square is 36 wide, and the offset becomes (10 + 6, 20 + 0) = (16, 20).
            g.TranslateTransform(r.X + (r.Width - 24f * u) / 2f, r.Y + (r.Height - 24f * u) / 2f);
            g.ScaleTransform(u, u);
            // Round caps and joins keep open polylines and line ends soft, and the pen is disposed
            // in the finally block even if drawing throws.
            Pen p = new Pen(c, stroke) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
            try
            {
                // The brush is used only by icons with solid dots (more, keyboard, drive, info,
                // warn); the others draw with the pen alone.
                using (SolidBrush fill = new SolidBrush(c))
                {
                    // A C# string switch on null matches no case, so a null name falls through to
                    // the default circle like any unknown name.
                    switch (name)
                    {
                        case "monitor":
                            // Screen body drawn as a rounded outline through R, followed by a
                            // stand and base made of two lines.
                            R(g, p, 2.5f, 3.5f, 19f, 13.5f, 2.5f);
                            g.DrawLine(p, 8, 21, 16, 21); g.DrawLine(p, 12, 17, 12, 21);
                            break;
                        case "devices":
                            // Two rounded rectangles of different sizes: a wide one with a stand
                            // and a narrow upright one with a short line near its bottom.
                            R(g, p, 2.5f, 4, 13f, 10f, 2f); g.DrawLine(p, 6, 18, 12, 18); g.DrawLine(p, 9, 14, 9, 18);
                            R(g, p, 17f, 8f, 5f, 12f, 1.6f); g.DrawLine(p, 19, 17, 20, 17);
                            break;
                        case "home":
                            // Roof peak, then walls and floor as one open polyline, then a door
                            // whose bottom ends sit on the floor at y = 20.5.
                            g.DrawLines(p, new[] { P(3, 11), P(12, 3.5f), P(21, 11) });
                            g.DrawLines(p, new[] { P(5.5f, 9.5f), P(5.5f, 20.5f), P(18.5f, 20.5f), P(18.5f, 9.5f) });
                            g.DrawLines(p, new[] { P(10, 20.5f), P(10, 14.5f), P(14, 14.5f), P(14, 20.5f) });
                            break;
                        case "clock":
                            // Circle of radius 9 centered on (12, 12), with the hands drawn as one
                            // polyline running up to the center and then out toward the lower
                            // right.
                            g.DrawEllipse(p, 3, 3, 18, 18); g.DrawLines(p, new[] { P(12, 7.5f), P(12, 12), P(15, 14) });
                            break;
                        case "settings":
                            // Hub circle of radius 3 around the grid center (12, 12).
                            g.DrawEllipse(p, 9, 9, 6, 6);
                            // Eight spokes spaced 45 degrees apart run from radius 6.2 out to
                            // radius 9; for i = 2, a = pi/2 gives a vertical line from (12, 18.2)
                            // to (12, 21).
                            for (int i = 0; i < 8; i++)
                            {
                                double a = i * Math.PI / 4;
                                g.DrawLine(p, 12 + (float)Math.Cos(a) * 6.2f, 12 + (float)Math.Sin(a) * 6.2f, 12 + (float)Math.Cos(a) * 9f, 12 + (float)Math.Sin(a) * 9f);
                            }
                            // Ring of radius 6.2, the same radius where the spokes begin, so every
                            // spoke starts on this ring.
                            g.DrawEllipse(p, 5.8f, 5.8f, 12.4f, 12.4f);
                            break;
                        case "shield":
                            using (GraphicsPath sp = new GraphicsPath())
                            {
                                // Outline runs from the top center to the right shoulder, down a
                                // curve to the bottom point and back up the mirrored curve;
                                // CloseFigure joins the left shoulder back to the start.
                                sp.AddLine(12, 2.8f, 19.5f, 5.8f);
                                sp.AddBezier(19.5f, 5.8f, 19.8f, 13.5f, 17f, 18.5f, 12f, 21.2f);
                                sp.AddBezier(12f, 21.2f, 7f, 18.5f, 4.2f, 13.5f, 4.5f, 5.8f);
                                sp.CloseFigure();
                                g.DrawPath(p, sp);
                            }
                            // Check mark placed inside the outline.
                            g.DrawLines(p, new[] { P(8.8f, 12), P(11, 14.2f), P(15.3f, 9.8f) });
                            break;
                        case "copy":
                            // Front sheet is a rounded square; the back sheet is only an L-shaped
                            // polyline with cut corners so it does not cross the front sheet.
                            R(g, p, 8.5f, 8.5f, 12f, 12f, 2.4f); g.DrawLines(p, new[] { P(5.5f, 15.5f), P(4.5f, 15.5f), P(3.5f, 14.5f), P(3.5f, 4.5f), P(4.5f, 3.5f), P(14.5f, 3.5f), P(15.5f, 4.5f), P(15.5f, 5.5f) });
                            break;
                        case "plus":
                            g.DrawLine(p, 12, 5, 12, 19); g.DrawLine(p, 5, 12, 19, 12); break;
                        case "arrow":
                            g.DrawLine(p, 4.5f, 12, 19, 12); g.DrawLines(p, new[] { P(13, 6), P(19, 12), P(13, 18) }); break;
                        case "lock":
                            // A 180 degree sweep that starts at 180 degrees passes through 270,
                            // which with y pointing down is the top, so the arc forms the shackle;
                            // its ends sit at y = 3.5 + 9.5 / 2, about 8.25.
                            R(g, p, 4.5f, 10.5f, 15f, 10.5f, 2.4f); g.DrawArc(p, 7.8f, 3.5f, 8.4f, 9.5f, 180, 180);
                            // Two short legs drop from the arc ends to the body top at y = 10.5,
                            // and a vertical stroke inside the body forms the keyhole.
                            g.DrawLine(p, 7.8f, 8.2f, 7.8f, 10.5f); g.DrawLine(p, 16.2f, 8.2f, 16.2f, 10.5f); g.DrawLine(p, 12, 14.5f, 12, 16.5f);
                            break;
                        case "key":
                            // Ring on the left, then a shaft to x = 21 with two teeth hanging
                            // below it.
                            g.DrawEllipse(p, 3, 9, 7.5f, 7.5f); g.DrawLine(p, 10.5f, 12.7f, 21, 12.7f);
                            g.DrawLine(p, 17.5f, 12.7f, 17.5f, 16); g.DrawLine(p, 20.5f, 12.7f, 20.5f, 15.2f); break;
                        case "user":
                            // Head circle, and the top half of a wider ellipse as the shoulders,
                            // which extends past the bottom edge of the grid.
                            g.DrawEllipse(p, 8, 3.5f, 8, 8); g.DrawArc(p, 4.5f, 13.5f, 15f, 13f, 180, 180); break;
                        case "more":
                            // Three filled dots with a 6.4 unit step, vertically centered near y =
                            // 12.
                            g.FillEllipse(fill, 4, 10.5f, 3.2f, 3.2f); g.FillEllipse(fill, 10.4f, 10.5f, 3.2f, 3.2f); g.FillEllipse(fill, 16.8f, 10.5f, 3.2f, 3.2f); break;
                        case "close":
                            g.DrawLine(p, 6, 6, 18, 18); g.DrawLine(p, 18, 6, 6, 18); break;
                        case "min":
                            g.DrawLine(p, 6, 12.5f, 18, 12.5f); break;   // pencere söndürme çizgisi
                        case "max":
                            R(g, p, 6f, 6f, 12f, 12f, 2f); break;
                        case "restore":
                            // Front window as a rounded square, and the back window as a polyline
                            // that outlines only its parts not covered by the front one.
                            R(g, p, 5.5f, 8.5f, 10f, 10f, 1.8f); g.DrawLines(p, new[] { P(8.5f, 8.5f), P(8.5f, 5.5f), P(18.5f, 5.5f), P(18.5f, 15.5f), P(15.5f, 15.5f) }); break;
                        case "refresh":
                            // Open circle with a gap starting at -40 degrees and sweeping 290,
                            // with an arrowhead polyline at its upper right.
                            g.DrawArc(p, 4.5f, 4.5f, 15f, 15f, -40, 290);
                            g.DrawLines(p, new[] { P(18.5f, 3.8f), P(18.3f, 8.3f), P(13.8f, 8.1f) }); break;
                        case "keyboard":
                            R(g, p, 2.5f, 6f, 19f, 12f, 2.4f);
                            // Five key dots with a 3 unit step, from x = 5.4 to x = 17.4, above a
                            // space bar line.
                            for (int k = 0; k < 5; k++) g.FillEllipse(fill, 5.4f + k * 3, 9, 1.8f, 1.8f);
                            g.DrawLine(p, 8, 14.6f, 16, 14.6f); break;
                        case "expand":
                            // Four L-shaped corner brackets, each 5 units per side, one in each
                            // corner of the grid.
                            g.DrawLines(p, new[] { P(4, 9), P(4, 4), P(9, 4) }); g.DrawLines(p, new[] { P(15, 4), P(20, 4), P(20, 9) });
                            g.DrawLines(p, new[] { P(20, 15), P(20, 20), P(15, 20) }); g.DrawLines(p, new[] { P(9, 20), P(4, 20), P(4, 15) });
                            break;
                        case "file":
                            // Page outline and folded corner drawn as one polyline that retraces
                            // the fold edge, followed by an upward arrow inside the page.
                            g.DrawLines(p, new[] { P(13.5f, 3), P(6, 3), P(5, 4), P(5, 20), P(6, 21), P(18, 21), P(19, 20), P(19, 8.5f), P(13.5f, 3), P(13.5f, 8.5f), P(19, 8.5f) });
                            g.DrawLine(p, 12, 17.5f, 12, 11.5f); g.DrawLines(p, new[] { P(9.5f, 14), P(12, 11.5f), P(14.5f, 14) });
                            break;
                        case "chat":
                            // Speech bubble body built from Theme.Round, then a tail polyline
                            // below it and two text lines of different lengths.
                            using (GraphicsPath cp2 = Theme.Round(new RectangleF(3, 4, 18, 13), 3.5f)) { g.DrawPath(p, cp2); }
                            g.DrawLines(p, new[] { P(8, 17), P(7.5f, 21), P(12, 17) });
                            g.DrawLine(p, 7.5f, 9.5f, 16.5f, 9.5f); g.DrawLine(p, 7.5f, 12.5f, 13.5f, 12.5f);
                            break;
                        case "power":
                            // Ring open at the top (start -55, sweep 290), with a vertical stroke
                            // passing through the gap.
                            g.DrawArc(p, 4.5f, 5, 15f, 15f, -55, 290); g.DrawLine(p, 12, 3, 12, 11); break;
                        case "eye":
                            using (GraphicsPath ep = new GraphicsPath())
                            {
                                // Two mirrored Bezier curves meeting at x = 2.5 and x = 21.5 form
                                // the almond outline, with a circle as the pupil.
                                ep.AddBezier(2.5f, 12, 6.5f, 5f, 17.5f, 5f, 21.5f, 12);
                                ep.AddBezier(21.5f, 12, 17.5f, 19f, 6.5f, 19f, 2.5f, 12);
                                g.DrawPath(p, ep);
                            }
                            g.DrawEllipse(p, 9, 9, 6, 6); break;
                        case "cursor":
                            using (GraphicsPath cp = new GraphicsPath())
                            {
                                // Pointer outline as a closed seven point polygon; the path is
                                // stroked and not filled.
                                cp.AddPolygon(new[] { P(5, 3.5f), P(5, 19), P(9.2f, 15), P(12, 21), P(14.6f, 19.8f), P(11.9f, 14), P(17.5f, 14) });
                                g.DrawPath(p, cp);
                            }
                            break;
                        case "search":
                            g.DrawEllipse(p, 4, 4, 13, 13); g.DrawLine(p, 15, 15, 20.5f, 20.5f); break;
                        case "check":
                            g.DrawLines(p, new[] { P(5, 12.5f), P(10, 17.5f), P(19.5f, 7) }); break;
                        case "folder":
                            g.DrawLines(p, new[] { P(3, 7), P(3, 5.5f), P(4, 4.5f), P(9, 4.5f), P(11, 7), P(20, 7), P(21, 8), P(21, 18.5f), P(20, 19.5f), P(4, 19.5f), P(3, 18.5f), P(3, 7) });
                            g.DrawLine(p, 3, 10, 21, 10); break;
                        case "drive":
                            R(g, p, 2.5f, 7f, 19f, 10f, 2.5f); g.FillEllipse(fill, 16.2f, 11.2f, 2.2f, 2.2f); g.DrawLine(p, 5.5f, 12.3f, 11, 12.3f); break;
                        case "bell":
                            using (GraphicsPath bp = new GraphicsPath())
                            {
                                // Left side and flare, the dome as the top half of an 11 unit
                                // circle, then the right side; CloseFigure draws the bottom rim
                                // from (19, 17) back to (5, 17).
                                bp.AddLines(new[] { P(5, 17), P(6.5f, 15), P(6.5f, 10.5f) });
                                bp.AddArc(6.5f, 4.5f, 11f, 11f, 180, 180);
                                bp.AddLines(new[] { P(17.5f, 10.5f), P(17.5f, 15), P(19, 17) });
                                bp.CloseFigure(); g.DrawPath(p, bp);
                            }
                            // Clapper drawn as the lower half of a small ellipse under the rim.
                            g.DrawArc(p, 9.5f, 17.5f, 5f, 4f, 0, 180); break;
                        case "right":
                            // Same shaft and arrowhead as arrow except the shaft starts at x = 4
                            // instead of 4.5.
                            g.DrawLine(p, 4, 12, 19, 12); g.DrawLines(p, new[] { P(13, 6), P(19, 12), P(13, 18) }); break;
                        case "left":
                            g.DrawLine(p, 20, 12, 5, 12); g.DrawLines(p, new[] { P(11, 6), P(5, 12), P(11, 18) }); break;
                        case "up":
                            g.DrawLine(p, 12, 20, 12, 5); g.DrawLines(p, new[] { P(6, 11), P(12, 5), P(18, 11) }); break;
                        case "download":
                            g.DrawLine(p, 12, 3.5f, 12, 15); g.DrawLines(p, new[] { P(7, 10.5f), P(12, 15.5f), P(17, 10.5f) }); g.DrawLine(p, 4.5f, 20, 19.5f, 20); break;
                        case "link":
                            // Two half ellipses facing away from each other form the chain ends,
                            // joined by a middle bar.
                            g.DrawArc(p, 2.5f, 8, 10f, 8f, 90, 180); g.DrawArc(p, 11.5f, 8, 10f, 8f, -90, 180);
                            g.DrawLine(p, 8, 12, 16, 12); break;
                        case "send":
                            using (GraphicsPath sdp = new GraphicsPath())
                            {
                                // Paper plane outline as a four point polygon, then a fold line
                                // from the inner notch to the nose.
                                sdp.AddPolygon(new[] { P(3.5f, 11.5f), P(20.5f, 3.5f), P(14f, 20.5f), P(11f, 13.5f) });
                                g.DrawPath(p, sdp);
                            }
                            g.DrawLine(p, 11f, 13.5f, 20.5f, 3.5f); break;
                        case "info":
                            g.DrawEllipse(p, 3, 3, 18, 18); g.DrawLine(p, 12, 11, 12, 16.5f);
                            // Dot placed above the stem inside the circle.
                            g.FillEllipse(fill, 11, 6.8f, 2.1f, 2.1f); break;
                        case "warn":
                            using (GraphicsPath wp = new GraphicsPath())
                            {
                                // Triangle outline, with the exclamation stem and dot drawn inside
                                // it.
                                wp.AddPolygon(new[] { P(12, 3.5f), P(21.5f, 20), P(2.5f, 20) });
                                g.DrawPath(p, wp);
                            }
                            g.DrawLine(p, 12, 9.5f, 12, 14); g.FillEllipse(fill, 11, 16, 2.1f, 2.1f); break;
                        case "trash":
                            // Lid line, handle, and a body polyline that narrows toward the
                            // bottom.
                            g.DrawLine(p, 4, 6.5f, 20, 6.5f);
                            g.DrawLines(p, new[] { P(9, 6.5f), P(9.5f, 3.5f), P(14.5f, 3.5f), P(15, 6.5f) });
                            g.DrawLines(p, new[] { P(6, 6.5f), P(7, 20.5f), P(17, 20.5f), P(18, 6.5f) });
                            break;
                        case "edit":
                            // Pencil body as a closed polyline ending at its start point, with a
                            // cross line near the tip end.
                            g.DrawLines(p, new[] { P(4, 20), P(4.5f, 15.5f), P(15.5f, 4.5f), P(19.5f, 8.5f), P(8.5f, 19.5f), P(4, 20) });
                            g.DrawLine(p, 13, 7, 17, 11); break;
                        case "bolt":
                            using (GraphicsPath bp = new GraphicsPath())
                            {
                                // Zigzag outline as a closed six point polygon, stroked and not
                                // filled.
                                bp.AddPolygon(new[] { P(13, 2.5f), P(5, 13.5f), P(11.5f, 13.5f), P(10.5f, 21.5f), P(19, 10.5f), P(12.5f, 10.5f) });
                                g.DrawPath(p, bp);
                            }
                            break;
                        default:
                            // Fallback circle of radius 7 centered on the grid.
                            g.DrawEllipse(p, 5, 5, 14, 14); break;
                    }
                }
            }
            finally { p.Dispose(); }
            g.Restore(st);
        }
        /// <summary>
        /// Shorthand for building points in the icon tables above.
        /// </summary>
        private static PointF P(float x, float y) { return new PointF(x, y); }
        /// <summary>
        /// Strokes a rounded rectangle outline by asking Theme.Round for a path and disposing that
        /// path right after drawing.
        /// </summary>
        private static void R(Graphics g, Pen p, float x, float y, float w, float h, float rad)
        {
            using (GraphicsPath gp = Theme.Round(new RectangleF(x, y, w, h), rad)) { g.DrawPath(p, gp); }
        }
    }
}
