// Screencast (003) SC-10: the annotation model the presenter bar, the overlay window and the frame
// compositor share (tools, strokes, laser trail, undo, clear).
using EVTAREL.Screencast.Capture;
using Xunit;

namespace EVTAREL.Screencast.Tests;

public class ScreenAnnotationModelTests
{
    [Fact]
    public void PenAndArrowStrokes_AreCommittedWithTheirToolColourAndPoints()
    {
        var model = new ScreenAnnotationModel();
        int changes = 0;
        // Changed is counted to confirm that edits notify the views.
        model.Changed += () => changes++;

        model.SetTool(AnnotationTool.Pen);
        model.BeginStroke(0.10, 0.10);
        model.UpdateStroke(0.1005, 0.1005);   // closer than 0.002: skipped
        model.UpdateStroke(0.20, 0.25);
        model.UpdateStroke(1.40, -0.3);       // clamped to the surface edge
        model.EndStroke();

        model.SetTool(AnnotationTool.Arrow);
        model.BeginStroke(0.5, 0.5);
        model.UpdateStroke(0.6, 0.6);
        // An arrow keeps only its start and its latest end point, so the 0.6 point is replaced.
        model.UpdateStroke(0.7, 0.8);         // a two-point shape: the end moves
        model.EndStroke();

        var strokes = model.GetRenderSnapshot().Strokes;
        Assert.Equal(2, strokes.Count);
        Assert.Equal(AnnotationTool.Pen, strokes[0].Tool);
        Assert.Equal(ScreenAnnotationModel.DefaultPenColor, strokes[0].ArgbColor);
        // The too-close point is missing, and the out-of-range point is clamped to (1, 0).
        Assert.Equal(new[] { new NormalizedPoint(0.10, 0.10), new NormalizedPoint(0.20, 0.25), new NormalizedPoint(1, 0) }, strokes[0].Points);
        Assert.Equal(AnnotationTool.Arrow, strokes[1].Tool);
        Assert.Equal(new[] { new NormalizedPoint(0.5, 0.5), new NormalizedPoint(0.7, 0.8) }, strokes[1].Points);
        Assert.True(changes > 0);
    }

    [Fact]
    public void Undo_CancelsTheStrokeInProgressFirst_ThenTheNewest_AndNoToolIgnoresInput()
    {
        var model = new ScreenAnnotationModel();
        model.SetTool(AnnotationTool.Rectangle);
        model.BeginStroke(0.1, 0.1);
        model.EndStroke();   // a click is kept as two equal points
        model.BeginStroke(0.3, 0.3);
        model.UpdateStroke(0.4, 0.4);

        // The first Undo drops the stroke still being drawn, leaving the rectangle from the click.
        // The second removes that rectangle, and the third finds nothing left.
        Assert.True(model.Undo());
        Assert.Single(model.GetRenderSnapshot().Strokes);
        Assert.Equal(2, model.GetRenderSnapshot().Strokes[0].Points.Count);
        Assert.True(model.Undo());
        Assert.False(model.Undo());

        // With no tool selected, begin and end add nothing at all.
        model.SetTool(AnnotationTool.None);
        model.BeginStroke(0.2, 0.2);
        model.EndStroke();
        Assert.False(model.HasActiveVisuals());
    }

    [Fact]
    public void Laser_FadesAfter900ms_IsNeverCommitted_AndStrokesAreCapped()
    {
        var model = new ScreenAnnotationModel();
        model.SetTool(AnnotationTool.Laser);
        model.BeginStroke(0.5, 0.5, nowTickMs: 10_000);
        model.UpdateStroke(0.6, 0.5, nowTickMs: 10_100);
        model.EndStroke();
        // Laser points never become committed strokes; they exist only as the fading trail.
        Assert.Empty(model.GetRenderSnapshot(10_100).Strokes);
        Assert.Equal(2, model.GetRenderSnapshot(10_100).LaserPoints.Count);
        Assert.True(model.HasActiveLaser(10_900));
        // At 10950, the point from 10000 is 950 ms old and has faded, so only the 10100 point
        // remains. At 11001 that point is 901 ms old, and the trail is gone.
        Assert.Single(model.GetRenderSnapshot(10_950).LaserPoints);
        Assert.False(model.HasActiveLaser(11_001));

        model.SetTool(AnnotationTool.Pen);
        // Each click adds one stroke at x = i/1000. Going five over the cap drops x = 0 to 0.004,
        // so the oldest kept stroke starts at 0.005.
        for (int i = 0; i < ScreenAnnotationModel.MaxCommittedStrokes + 5; i++)
        {
            model.BeginStroke(i / 1000.0, 0.5);
            model.EndStroke();
        }
        var strokes = model.GetRenderSnapshot().Strokes;
        Assert.Equal(ScreenAnnotationModel.MaxCommittedStrokes, strokes.Count);
        Assert.Equal(0.005, strokes[0].Points[0].X, 6);   // the five oldest went first

        model.Clear();
        Assert.False(model.HasActiveVisuals());
    }

    [Fact]
    public void Compositor_DrawsALaserFadeOverManyFrames_WhileItsPenAndBrushCachesFlush()
    {
        // A fresh thread starts with empty per-thread pen and brush caches.
        Exception? error = null;
        // An exception on this thread would not fail the test by itself, so it is caught in error
        // and checked after Join.
        var thread = new Thread(() =>
        {
            try
            {
                var model = new ScreenAnnotationModel();
                model.SetTool(AnnotationTool.Laser);
                // The frame is 640 by 64 pixels at 4 bytes per pixel, so each row is 640 * 4
                // bytes.
                byte[] frame = new byte[640 * 64 * 4];
                // The loop composites 75 frames 20 ms apart. Points are added only during the
                // first 500 ms, moving x from 0 to 0.96, and the last 1000 ms let the trail fade
                // out completely.
                for (long t = 10_000; t < 11_500; t += 20)
                {
                    if (t < 10_500)
                        model.AddLaserPoint((t - 10_000) / 500.0, 0.5, nowTickMs: t);
                    AnnotationFrameCompositor.CompositeInPlace(frame, 640, 64, 640 * 4, model, t);
                }
            }
            catch (Exception ex)
            {
                error = ex;
            }
        });
        thread.Start();
        thread.Join();
        Assert.Null(error);
    }
}
