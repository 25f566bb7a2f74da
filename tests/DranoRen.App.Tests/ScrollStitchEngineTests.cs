/*
 * Tests the scroll stitch engine by feeding it frames cut from one random page at chosen row
 * offsets, so the overlap between any two frames is known exactly. Each test builds a fresh
 * engine, adds a first frame, and checks the status, added rows and total height that the later
 * frames report.
 */
using DranoRen.App.Services;

namespace DranoRen.App.Tests;

public class ScrollStitchEngineTests
{
    private const int Width = 200, Height = 240;
    // A page of random pixels four frames tall; each frame is the page seen at one scroll offset.
    private static readonly byte[] Page = MakePage();

    private static byte[] MakePage()
    {
        // Each row is Width * 4 bytes of four-byte pixels, and there are Height * 4 rows, so
        // frames at offsets 0 through 720 stay inside the page.
        var page = new byte[Width * 4 * Height * 4];
        new Random(7).NextBytes(page);
        // The last byte of every four-byte pixel is forced to 255, so only the other three bytes
        // carry random content.
        for (var alpha = 3; alpha < page.Length; alpha += 4) page[alpha] = 255;
        return page;
    }

    /// <summary>
    /// A frame starts offset rows down the page: offset 60 skips 60 * 800 bytes and then copies 240
    /// rows.
    /// </summary>
    private static byte[] Frame(int offset) => Page.AsSpan(offset * Width * 4, Width * 4 * Height).ToArray();

    /// <summary>
    /// Going from 0 to 60 reveals 60 new rows below, while going from 300 to 240 reveals 60 rows
    /// above, reported as AppendedTop; either way the total becomes 240 + 60 = 300.
    /// </summary>
    [Theory]
    [InlineData(0, 60, ScrollStitchStatus.Appended)]
    [InlineData(300, 240, ScrollStitchStatus.AppendedTop)]
    public void A_scrolled_frame_adds_the_rows_it_reveals(int first, int second, ScrollStitchStatus expected)
    {
        var engine = new ScrollStitchEngine(Width, Height);
        engine.AddFrame(Frame(first));

        var update = engine.AddFrame(Frame(second));

        Assert.Equal((expected, 60, Height + 60), (update.Status, update.AddedRows, update.TotalHeight));
    }

    [Fact]
    public void An_unchanged_frame_adds_nothing()
    {
        var engine = new ScrollStitchEngine(Width, Height);
        engine.AddFrame(Frame(0));

        var update = engine.AddFrame(Frame(0));

        Assert.Equal((ScrollStitchStatus.Unchanged, 0, Height), (update.Status, update.AddedRows, update.TotalHeight));
    }

    [Fact]
    public void Stitching_stops_at_the_height_limit()
    {
        // A limit below two frames is raised to two frames, 480 rows.
        var engine = new ScrollStitchEngine(Width, Height, maxTotalHeight: 0);

        // Offsets 0 and 120 give 360 rows; the frame at 240 would reach the 480-row limit and
        // reports LimitReached, as does the one at 360.
        var updates = new[] { 0, 120, 240, 360 }.Select(offset => engine.AddFrame(Frame(offset))).ToArray();

        Assert.Equal(
            [ScrollStitchStatus.Initialized, ScrollStitchStatus.Appended, ScrollStitchStatus.LimitReached, ScrollStitchStatus.LimitReached],
            updates.Select(update => update.Status));
        Assert.Equal(480, updates[^1].TotalHeight);
    }
}
