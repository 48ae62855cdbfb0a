/*
 * Grasshopper canvas attributes that draw a progress strip under an asynchronous component while
 * it is running. Layout makes the component 22 pixels taller whenever the owner is a
 * GH_AsyncComponent<T> that reports progress and is processing, and Render fills that same bottom
 * strip with a translucent backdrop, a progress track and bar, and the progress message. Both
 * methods test the same three conditions, so the strip is only painted when the extra height was
 * added.
 */
using System;
using System.Drawing;

using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;

namespace Toolpaths.Core
{
    public class AsyncAttributes<T> : GH_ComponentAttributes where T : GH_Component
    {
        public AsyncAttributes(T component)
            : base(component)
        {
        }

        /// <summary>
        /// Runs the base layout first so the extra height is added to freshly computed bounds.
        /// </summary>
        protected override void Layout()
        {
            // Fetch normal layout
            base.Layout();

            // Extend base a bit if component is asynchronous
            GH_AsyncComponent<T> component = Owner as GH_AsyncComponent<T>;
            // The 22 here must match the strip height used in Render, or the overlay would cover
            // the component's normal body.
            if (component != null && component.ReportProgress && component.IsProcessing)
            {
                var bounds = Bounds;
                bounds.Height += 22;
                Bounds = bounds;
            }
        }

        /// <summary>
        /// Draws on the Objects channel only, after the base body, so the overlay sits on top of
        /// the component.
        /// </summary>
        protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
        {
            // Render normal component body
            base.Render(canvas, graphics, channel);

            // Don't draw anything if it's not the right channel.
            if (channel != GH_CanvasChannel.Objects)
            {
                return;
            }

            // Check if we've got a good object on the canvas.
            GH_AsyncComponent<T> ghAsyncComponent = Owner as GH_AsyncComponent<T>;
            // Same guard as Layout; for any other owner, or an idle or silent one, only the normal
            // body is drawn.
            if (ghAsyncComponent == null || !ghAsyncComponent.ReportProgress || !ghAsyncComponent.IsProcessing)
            {
                return;
            }

            // So, do we have report some progress?
            RectangleF bounds = Owner.Attributes.Bounds;
            // Owner.Attributes.Bounds already includes the 22 pixels added by Layout, so the strip
            // is measured up from its bottom edge.
            if (bounds.IsEmpty)
            {
                return;
            }

            // The track is 6 pixels tall and inset 4 pixels from the strip's left, right and
            // bottom edges.
            float borderThickness = 6.0f;
            float innerPadding = 4.0f;

            // Progress is 0-1; a negative value means the progress is unbounded and no bar is drawn
            float displayProgress = (float)ghAsyncComponent.ProgressValue;
            // The bounded flag is taken before clamping, so a negative value still hides the track
            // and bar after it is clamped to 0 below.
            bool isProgressBounded = displayProgress >= 0;

            // Draw a transparent black background behind everything
            RectangleF progressOverlayBounds = new RectangleF(bounds.X, bounds.Bottom - 22, bounds.Width, 22);
            RectangleF borderBackgroundBounds = new RectangleF(progressOverlayBounds.X + innerPadding, progressOverlayBounds.Bottom - borderThickness - innerPadding, progressOverlayBounds.Width - 2 * innerPadding, borderThickness);

            // Alpha 40 lets the component body show through the strip.
            using (var brushSolid = new SolidBrush(Color.FromArgb(40, Color.Black)))
            {
                graphics.FillRectangle(brushSolid, progressOverlayBounds);
            }

            // Draw a grey track for the progress bar
            if (isProgressBounded)
            {
                using (var brushSolid = new SolidBrush(Color.FromArgb(100, Color.Black)))
                {
                    graphics.FillRectangle(brushSolid, borderBackgroundBounds);
                }
            }

            // Clip
            if (displayProgress > 1)
            {
                // Clamping keeps the bar inside the track; for example a value of 1.3 fills the
                // whole track and prints as 100 %.
                displayProgress = 1;
            }

            if (displayProgress < 0)
            {
                displayProgress = 0;
            }

            // Progress bar
            RectangleF borderBounds = new RectangleF(borderBackgroundBounds.X, borderBackgroundBounds.Y, borderBackgroundBounds.Width * displayProgress, borderBackgroundBounds.Height);
            // Bar width is track width times the clamped fraction, so 0.25 on a 100 pixel track
            // gives a 25 pixel green bar.
            if (isProgressBounded)
            {
                using (var borderOverlayBrush = new SolidBrush(Color.FromArgb(200, 50, 200, 50)))
                {
                    graphics.FillRectangle(borderOverlayBrush, borderBounds);
                }
            }

            // Draw progress message at the top
            if (!string.IsNullOrEmpty(ghAsyncComponent.ProgressMessage))
            {
                using (var progressFont = new Font(FontFamily.GenericSansSerif, 6.5f))
                {
                    using (var progressTextBrush = new SolidBrush(Color.White))
                    {
                        // A bounded value appends a P0 percentage, e.g. 0.42 becomes "42 %" in an
                        // invariant-style culture; a negative value shows the message alone.
                        string displayText = isProgressBounded
                            ? $"{ghAsyncComponent.ProgressMessage}: {displayProgress:P0}"
                            : ghAsyncComponent.ProgressValue < 0
                                ? ghAsyncComponent.ProgressMessage
                                : $"{ghAsyncComponent.ProgressMessage}: {displayProgress:P0}";

                        StringFormat format = new StringFormat
                        {
                            Alignment = StringAlignment.Center,
                            LineAlignment = StringAlignment.Near
                        };

                        // The text box is the top 12 pixels of the strip, inset 2 pixels, so it
                        // stays above the track at the bottom.
                        RectangleF textBounds = progressOverlayBounds;
                        textBounds.X += 2;
                        textBounds.Width -= 4;
                        textBounds.Y += 2;
                        textBounds.Height = 12;

                        graphics.DrawString(displayText, progressFont, progressTextBrush, textBounds, format);
                    }
                }
            }
        }
    }
}
