/*
 * Builds one tall BGRA image from a series of equal-size frames of a region being scrolled. The
 * stitched content is kept as a frozen header chunk, an ordered list of body row chunks and a
 * frozen footer chunk. Each AddFrame call compares per-row luma bin signatures with the last
 * accepted frame to skip frames that did not change, then searches shifts in both directions with
 * a coarse signature scan followed by RGB verification of the best candidates. A shift that
 * reaches past the stored bottom or top extent adds only the newly revealed rows and replaces the
 * frontier frame kept for that end. The first AddFrame call must come before anything else;
 * BuildImage and BuildPreviewImage throw until then and read chunks in header, body, footer order.
 */
using System.Runtime.InteropServices;
using System.Windows.Media.Imaging;
using System.Windows.Media;

namespace DranoRen.App.Services;

/// <summary>
/// Stitches scrolled frames into one tall bitmap. Detects frozen header/footer bands,
/// estimates the vertical shift in both scroll directions from per-row bin signatures,
/// verifies candidates against sampled RGB columns, and appends or prepends the newly
/// revealed rows. When direct alignment fails, the frame is matched against the top and
/// bottom frontier frames before the segment is reported as too fast.
/// </summary>
public sealed class ScrollStitchEngine
{
    /// <summary>
    /// Number of column bins per row in the coarse signature; fewer are used when the matched span
    /// has fewer columns than this.
    /// </summary>
    private const int SignatureBins = 64;
    /// <summary>
    /// Upper bound on the evenly spaced columns compared pixel by pixel during shift verification.
    /// </summary>
    private const int FineVerifyColumns = 192;
    /// <summary>
    /// Smallest shift, in rows, that counts as a scroll; shift searches start here and anything
    /// smaller is treated as no alignment.
    /// </summary>
    private const int MinScrollShift = 4;
    /// <summary>
    /// Mean same-row signature difference, in luma levels, at or above which a frame counts as
    /// changed.
    /// </summary>
    private const double UnchangedFrameThreshold = 0.35;
    /// <summary>
    /// A row whose mean bin difference from the compared frame is at most this value counts as
    /// unchanged when frozen bands are detected.
    /// </summary>
    private const double StickyRowThreshold = 2.0;
    // Textured near-matches (normal content) accept up to this MAD.
    // Flat UI backgrounds (near-uniform content) use a stricter limit.
    private const double MaxAcceptedMadTextured = 14.0;
    private const double MaxAcceptedMadFlat = 3.5;
    // Additional safety: per-pixel mean channel difference in active rows.
    private const double MaxAcceptedActivePixelMad = 32.0;

    private readonly int _width;
    private readonly int _frameHeight;
    private readonly int _stride;
    private readonly int _maxTotalHeight;
    /// <summary>
    /// Half-open column range used by both the signatures and fine verification; pixels outside it
    /// are never compared.
    /// </summary>
    private readonly int _matchLeft, _matchRight;
    private readonly int _binCount;
    /// <summary>
    /// Half-open column range of each signature bin; the bins lie side by side across the matched
    /// span.
    /// </summary>
    private readonly int[] _binStarts, _binEnds;
    /// <summary>
    /// Absolute column indices sampled during RGB verification, ascending, from _matchLeft through
    /// _matchRight - 1.
    /// </summary>
    private readonly int[] _fineColumns;

    /// <summary>
    /// Row count of _bodyChunks; every add, insert and trim updates it so TotalHeight stays in
    /// step.
    /// </summary>
    private int _bodyHeight;
    /// <summary>
    /// Frozen header rows, sliced from the top frontier frame; null when there is no header band.
    /// </summary>
    private byte[]? _headerChunk;
    private int _headerHeight;
    /// <summary>
    /// Frozen footer rows, sliced from the newest bottom frontier frame.
    /// </summary>
    private byte[]? _footerChunk;
    private int _footerHeight;

    /// <summary>
    /// Frame, signature and row energy at the top end of the captured content; prepends are
    /// measured against it and replace it.
    /// </summary>
    private byte[]? _topFrame, _topBinSig;
    private float[]? _topRowEnergy;
    /// <summary>
    /// Same data for the bottom end; appends are measured against it and replace it.
    /// </summary>
    private byte[]? _bottomFrame, _bottomBinSig;
    private float[]? _bottomRowEnergy;
    /// <summary>
    /// Last accepted frame; every AddFrame call measures change and shift against it. The frontier
    /// sets may point at the same arrays, which AddFrame compares by reference.
    /// </summary>
    private byte[]? _lastFrame, _lastBinSig;
    private float[]? _lastRowEnergy;

    /// <summary>
    /// Positions in content rows, growing downward from 0 for the first frame: _currentY is the
    /// last accepted frame's offset, _minY and _maxY the offsets of the top and bottom frontier
    /// frames.
    /// </summary>
    private int _currentY, _minY, _maxY;
    /// <summary>
    /// Set by the first append or prepend; from then on the sticky band heights can only shrink.
    /// </summary>
    private bool _hasScrolled;
    private int _stickyTop, _stickyBottom;

    /// <summary>
    /// Body rows from top to bottom; each chunk holds whole rows of _stride bytes.
    /// </summary>
    private readonly List<byte[]> _bodyChunks = [];

    /// <summary>
    /// Throws for regions under 8 pixels wide or 16 rows high; maxTotalHeight is raised to at least
    /// two frame heights.
    /// </summary>
    public ScrollStitchEngine(int width, int frameHeight, int maxTotalHeight = 20000)
    {
        if (width < 8 || frameHeight < 16)
            throw new ArgumentOutOfRangeException(nameof(width), "Capture region is too small for scrolling capture.");

        _width = width;
        _frameHeight = frameHeight;
        // Four bytes per pixel in BGRA order with no row padding; AddFrame checks every buffer
        // against this size.
        _stride = width * 4;
        _maxTotalHeight = Math.Max(frameHeight * 2, maxTotalHeight);

        // Edge masking so app shadows/borders don't confuse horizontal shifts.
        int edgeLeft = Math.Min(6, Math.Max(0, width / 24));
        // Example: width 1000 gives edgeLeft 6 and edgeRight 28, so columns 6 to 971 are matched;
        // width 8 gives no margins at all.
        int edgeRight = Math.Min(28, Math.Max(0, width / 10));
        _matchLeft = edgeLeft;
        // Keeps at least four columns in the matched span even when the right margin would reach
        // past the left one.
        _matchRight = Math.Max(_matchLeft + 4, width - edgeRight);

        int span = _matchRight - _matchLeft;
        // At most one bin per column, so every bin covers at least one column. Example: span 966
        // with 64 bins puts bin 0 on columns 6 to 20.
        _binCount = Math.Min(SignatureBins, span);
        _binStarts = new int[_binCount];
        _binEnds = new int[_binCount];

        for (int bin = 0; bin < _binCount; bin++)
        {
            // Long arithmetic keeps bin * span from overflowing; integer division spreads the
            // remainder so bin widths differ by at most one column.
            _binStarts[bin] = _matchLeft + (int)((long)bin * span / _binCount);
            _binEnds[bin] = _matchLeft + (int)((long)(bin + 1) * span / _binCount);
            if (_binEnds[bin] <= _binStarts[bin])
                _binEnds[bin] = Math.Min(_matchRight, _binStarts[bin] + 1);
        }

        // Example: columns 6 to 972 give 192 sample columns, the first at 6 and the last at 971.
        _fineColumns = BuildSampleColumns(_matchLeft, _matchRight, FineVerifyColumns);
    }

    public int Width => _width;
    public int FrameHeight => _frameHeight;
    /// <summary>
    /// Header and footer are counted apart from the body, so moving rows between them leaves the
    /// total unchanged.
    /// </summary>
    public int TotalHeight => _headerHeight + _bodyHeight + _footerHeight;
    public int FrameCount { get; private set; }
    /// <summary>
    /// Checked before any alignment work; once true, AddFrame returns LimitReached straight away.
    /// </summary>
    public bool IsLimitReached => TotalHeight >= _maxTotalHeight;

    /// <summary>
    /// Takes one BGRA frame and returns a status with the new total height, frame count and rows
    /// added. Frames with no real change, or that show rows already stored, return Unchanged with
    /// zero rows; TooFast means no overlap was found against the last frame or either frontier
    /// frame.
    /// </summary>
    public ScrollStitchUpdate AddFrame(byte[] bgraPixels)
    {
        if (bgraPixels.Length != _stride * _frameHeight)
            throw new ArgumentException("Frame buffer size does not match region dimensions.", nameof(bgraPixels));

        // Signature and energy are computed once, reused by every comparison in this call, and
        // stored with the frame if it is accepted.
        byte[] sig = ComputeBinSignature(bgraPixels, out float[] energy);

        // ---- first frame ----------------------------------------------
        if (_lastFrame is null)
        {
            // The first frame becomes the whole body; the buffer is copied so later reuse of the
            // caller's array cannot alter stored rows.
            byte[] copy = CopyBytes(bgraPixels);
            _bodyChunks.Add(copy);
            _bodyHeight = _frameHeight;

            // All three reference sets share these arrays until the first accepted shift, so top
            // and bottom comparisons both start from this frame.
            _topFrame = _bottomFrame = _lastFrame = copy;
            _topBinSig = _bottomBinSig = _lastBinSig = sig;
            _topRowEnergy = _bottomRowEnergy = _lastRowEnergy = energy;

            _currentY = _minY = _maxY = 0;
            FrameCount = 1;
            return new ScrollStitchUpdate(
                ScrollStitchStatus.Initialized, _width, TotalHeight, FrameCount, _frameHeight);
        }

        if (IsLimitReached)
        {
            return new ScrollStitchUpdate(
                ScrollStitchStatus.LimitReached, _width, TotalHeight, FrameCount, 0);
        }

        // ---- no meaningful change -------------------------------------
        double[] diffs = ComputeSameRowDiffs(_lastBinSig!, sig);
        // Before any scroll the whole frame is tested; afterwards the locked header and footer
        // rows are left out, so changes inside the frozen bands alone do not make the frame count
        // as changed.
        int activePrevTop = _hasScrolled ? _stickyTop : 0;
        int activePrevBottom = _hasScrolled ? _frameHeight - _stickyBottom : _frameHeight;
        if (!HasMeaningfulFrameChange(diffs, activePrevTop, activePrevBottom))
        {
            return new ScrollStitchUpdate(
                ScrollStitchStatus.Unchanged, _width, TotalHeight, FrameCount, 0);
        }

        // ---- estimate active region + shift ---------------------------
        var (stickyTopCurrent, stickyBottomCurrent, activeTop, activeBottom) =
            ResolveActiveRegion(diffs, energy);

        // Only rows from activeTop to activeBottom take part in the shift search; the sticky
        // heights here are tentative and get locked only when rows are added.
        int activeHeight = activeBottom - activeTop;

        // Forward candidate: prev moves up, curr gained bottom rows.
        var (forwardShift, forwardScore) =
            FindBestVerticalShift(_lastFrame!, bgraPixels, _lastBinSig!, sig, _lastRowEnergy!, energy,
                                   activeTop, activeBottom);
        // Backward candidate: prev moves down, curr gained top rows.
        var (backwardShift, backwardScore) =
            FindBestVerticalShift(bgraPixels, _lastFrame!, sig, _lastBinSig!, energy, _lastRowEnergy!,
                                   activeTop, activeBottom);

        // Prefer the better-scoring direction when both are valid.
        int shift;
        // Equal scores favour the forward direction. Backward shifts are negated, so a negative
        // shift means the view moved up the content.
        if (forwardShift >= MinScrollShift && backwardShift >= MinScrollShift)
        {
            shift = forwardScore <= backwardScore ? forwardShift : -backwardShift;
        }
        else if (forwardShift >= MinScrollShift)
        {
            shift = forwardShift;
        }
        else if (backwardShift >= MinScrollShift)
        {
            shift = -backwardShift;
        }
        else
        {
            // Both directions failed — try matching against the frontier frames.
            return TryDirectFrontierFallback(bgraPixels, sig, energy);
        }

        // Frame-relation determination (vs cached bottom/top anchors).
        bool prevIsBottom = (_lastFrame == _bottomFrame);
        // Reference equality: true only when the last accepted frame is the very array stored as
        // that frontier, so the shift was measured directly from the edge being extended.
        bool prevIsTop = (_lastFrame == _topFrame);

        // From here on the frame is the new comparison reference and _currentY has moved, even
        // when a branch below returns Unchanged without adding rows.
        int frameY = _currentY + shift;
        byte[] frameCopy = CopyBytes(bgraPixels);
        _lastFrame = frameCopy;
        _lastBinSig = sig;
        _lastRowEnergy = energy;
        _currentY = frameY;

        // ---- update top/bottom frontier -------------------------------
        if (frameY > _maxY)
        {
            // Example: _maxY 300 and frameY 420 give a nominal growth of 120 rows.
            int nominalGrowth = frameY - _maxY;
            int actualGrowth = nominalGrowth;

            // When the shift was chained from a frame inside the captured range, the frame is
            // aligned again straight against the bottom frontier, and a direct match replaces the
            // nominal growth and the sticky heights.
            if (!prevIsBottom)
            {
                // Re-verify bottom-anchor versus current frame before committing.
                double[] refuteDiffs = ComputeSameRowDiffs(_bottomBinSig!, sig);
                var (refuteStickyTop, refuteStickyBottom, refuteActiveTop, refuteActiveBottom) =
                    ResolveActiveRegion(refuteDiffs, energy);
                var (refuteShift, _) =
                    FindBestVerticalShift(_bottomFrame!, bgraPixels, _bottomBinSig!, sig,
                                           _bottomRowEnergy!, energy,
                                           refuteActiveTop, refuteActiveBottom);
                // Without a direct match, nominal growth below three quarters of the active height
                // is refused. Example: active height 600 needs at least 450 rows to be appended
                // unconfirmed.
                if (refuteShift >= MinScrollShift)
                {
                    actualGrowth = refuteShift;
                    stickyTopCurrent = refuteStickyTop;
                    stickyBottomCurrent = refuteStickyBottom;
                }
                else if (nominalGrowth < activeHeight * 0.75)
                    return new ScrollStitchUpdate(
                        ScrollStitchStatus.Unchanged, _width, TotalHeight, FrameCount, 0);
            }

            // actualGrowth is the count of newly revealed rows; AppendBottomRows may still cut it
            // to fit the height budget.
            return AppendBottomRows(frameCopy, sig, energy, actualGrowth, stickyTopCurrent, stickyBottomCurrent);
        }

        // Mirrors the bottom case; in the re-check the current frame is passed first because its
        // rows sit above those of the top frontier.
        if (frameY < _minY)
        {
            int nominalGrowth = _minY - frameY;
            int actualGrowth = nominalGrowth;

            if (!prevIsTop)
            {
                double[] refuteDiffs = ComputeSameRowDiffs(_topBinSig!, sig);
                var (refuteStickyTop, refuteStickyBottom, refuteActiveTop, refuteActiveBottom) =
                    ResolveActiveRegion(refuteDiffs, energy);
                var (refuteShift, _) =
                    FindBestVerticalShift(bgraPixels, _topFrame!, sig, _topBinSig!,
                                           energy, _topRowEnergy!,
                                           refuteActiveTop, refuteActiveBottom);
                if (refuteShift >= MinScrollShift)
                {
                    actualGrowth = refuteShift;
                    stickyTopCurrent = refuteStickyTop;
                    stickyBottomCurrent = refuteStickyBottom;
                }
                else if (nominalGrowth < activeHeight * 0.75)
                    return new ScrollStitchUpdate(
                        ScrollStitchStatus.Unchanged, _width, TotalHeight, FrameCount, 0);
            }

            return PrependTopRows(frameCopy, sig, energy, actualGrowth, stickyTopCurrent, stickyBottomCurrent);
        }

        // frameY between _minY and _maxY means the frame shows rows already stored, so nothing is
        // added.
        return new ScrollStitchUpdate(
            ScrollStitchStatus.Unchanged, _width, TotalHeight, FrameCount, 0);
    }

    /// <summary>
    /// Attempts a direct frontier-aware fallback when the preferred alignment path rejects the frame.
    /// Mutates _lastFrame/_lastBinSig/_lastRowEnergy/_currentY ONLY on successful append/prepend.
    /// </summary>
    private ScrollStitchUpdate TryDirectFrontierFallback(byte[] bgraPixels, byte[] sig, float[] energy)
    {
        // Each end is tried only while the last position lies within one frame height of it.
        int searchMax = _frameHeight;

        // Try forward-end recall (frame might extend past or match the older bottom).
        if (Math.Abs(_currentY - _maxY) <= searchMax)
        {
            // Sticky bands are derived again against the bottom frontier's signature, because that
            // frame lines up differently from the last frame.
            double[] forwardDiffs = ComputeSameRowDiffs(_bottomBinSig!, sig);
            var (stickyTop, stickyBottom, activeTop, activeBottom) = ResolveActiveRegion(forwardDiffs, energy);
            var (candidateShift, candidateScore) =
                FindBestVerticalShift(_bottomFrame!, bgraPixels, _bottomBinSig!, sig, _bottomRowEnergy!, energy,
                                       activeTop, activeBottom);
            // The 8.0 score limit is tighter than the textured limit of the normal path.
            if (candidateShift >= MinScrollShift && candidateScore <= 8.0)
            {
                byte[] frameCopy = CopyBytes(bgraPixels);
                _lastFrame = frameCopy;
                _lastBinSig = sig;
                _lastRowEnergy = energy;
                // AppendBottomRows later moves _currentY to the new _maxY, which differs from this
                // value when the budget cuts the rows.
                _currentY = _maxY + candidateShift;
                return AppendBottomRows(frameCopy, sig, energy, candidateShift, stickyTop, stickyBottom);
            }
        }

        // Try backward-end recall (frame might extend above top or match older top).
        if (Math.Abs(_currentY - _minY) <= searchMax)
        {
            double[] backwardDiffs = ComputeSameRowDiffs(_topBinSig!, sig);
            var (stickyTop, stickyBottom, activeTop, activeBottom) = ResolveActiveRegion(backwardDiffs, energy);
            var (candidateShift, candidateScore) =
                FindBestVerticalShift(bgraPixels, _topFrame!, sig, _topBinSig!, energy, _topRowEnergy!,
                                       activeTop, activeBottom);
            // Same acceptance rule as the bottom end, with the current frame passed first so a
            // positive shift means rows revealed above the top frontier.
            if (candidateShift >= MinScrollShift && candidateScore <= 8.0)
            {
                byte[] frameCopy = CopyBytes(bgraPixels);
                _lastFrame = frameCopy;
                _lastBinSig = sig;
                _lastRowEnergy = energy;
                _currentY = _minY - candidateShift;
                return PrependTopRows(frameCopy, sig, energy, candidateShift, stickyTop, stickyBottom);
            }
        }

        // Frontier edge recall failed, emit TooFast to signal a clean segment failure.
        return new ScrollStitchUpdate(
            ScrollStitchStatus.TooFast, _width, TotalHeight, FrameCount, 0);
    }

    /// <summary>
    /// Adds the last shift rows above the footer of the frame below the stored body, then makes the
    /// frame the bottom frontier and refreshes the footer from it. Sticky bands are applied first
    /// because the footer height they set decides which frame rows count as body.
    /// </summary>
    private ScrollStitchUpdate AppendBottomRows(
        byte[] frameCopy, byte[] sig, float[] energy, int shift,
        int stickyTop, int stickyBottom)
    {
        ApplyStickyBounds(stickyTop, stickyBottom);

        // Rows are cut to what fits under _maxTotalHeight; no room at all returns LimitReached.
        int remainingBudget = Math.Max(0, _maxTotalHeight - TotalHeight);
        int rows = Math.Min(shift, remainingBudget);
        if (rows <= 0)
            return new ScrollStitchUpdate(
                ScrollStitchStatus.LimitReached, _width, TotalHeight, FrameCount, 0);

        int bodyDataRows = _frameHeight - _stickyBottom;
        // Example: 800-row frame, footer 60, shift 120: bodyDataRows 740, copyStart 620, so rows
        // 620 to 739 are added. A 50-row budget adds 620 to 669, which join directly onto the
        // stored content.
        int copyStart = Math.Max(0, bodyDataRows - shift);

        // When shift reaches past the body rows copyStart is 0 and rows are capped to those
        // available.
        rows = Math.Min(rows, bodyDataRows - copyStart);
        if (rows <= 0)
            return new ScrollStitchUpdate(
                ScrollStitchStatus.Unchanged, _width, TotalHeight, FrameCount, 0);

        _bodyChunks.Add(SliceRows(frameCopy, copyStart, rows));
        _bodyHeight += rows;

        if (_stickyBottom > 0)
        {
            // The footer always comes from the newest bottom frame, so the image ends with its
            // latest frozen band.
            _footerChunk = SliceRows(frameCopy, _frameHeight - _stickyBottom, _stickyBottom);
            _footerHeight = _stickyBottom;
        }
        else
        {
            _footerChunk = null;
            _footerHeight = 0;
        }

        _bottomFrame = frameCopy;
        _bottomBinSig = sig;
        _bottomRowEnergy = energy;
        // Advances by the rows actually added, not by shift, so a budget cut keeps the extent
        // aligned with the stored rows.
        _maxY += rows;
        _currentY = _maxY;
        FrameCount++;

        return new ScrollStitchUpdate(
            TotalHeight >= _maxTotalHeight ? ScrollStitchStatus.LimitReached : ScrollStitchStatus.Appended,
            _width, TotalHeight, FrameCount, rows);
    }

    /// <summary>
    /// Inserts the revealed rows just below the frame's header in front of the body, makes the
    /// frame the top frontier and refreshes the header from it.
    /// </summary>
    private ScrollStitchUpdate PrependTopRows(
        byte[] frameCopy, byte[] sig, float[] energy, int shift,
        int stickyTop, int stickyBottom)
    {
        ApplyStickyBounds(stickyTop, stickyBottom);

        int remainingBudget = Math.Max(0, _maxTotalHeight - TotalHeight);
        int rows = Math.Min(shift, remainingBudget);
        if (rows <= 0)
            return new ScrollStitchUpdate(
                ScrollStitchStatus.LimitReached, _width, TotalHeight, FrameCount, 0);

        // Example: header 40, shift 120 inserts rows 40 to 159. With a 50-row budget sourceStart
        // is 110, giving rows 110 to 159, the ones next to the old top.
        int sourceStart = _stickyTop + (shift - rows);
        // Keeps the slice from reading past the frame's last row.
        if (sourceStart + rows > _frameHeight)
            rows = Math.Max(0, _frameHeight - sourceStart);
        if (rows <= 0)
            return new ScrollStitchUpdate(
                ScrollStitchStatus.Unchanged, _width, TotalHeight, FrameCount, 0);

        _bodyChunks.Insert(0, SliceRows(frameCopy, sourceStart, rows));
        _bodyHeight += rows;

        if (_stickyTop > 0)
        {
            // The header always comes from the newest top frame.
            _headerChunk = SliceRows(frameCopy, 0, _stickyTop);
            _headerHeight = _stickyTop;
        }
        else
        {
            _headerChunk = null;
            _headerHeight = 0;
        }

        _topFrame = frameCopy;
        _topBinSig = sig;
        _topRowEnergy = energy;
        _minY -= rows;
        _currentY = _minY;
        FrameCount++;

        return new ScrollStitchUpdate(
            TotalHeight >= _maxTotalHeight ? ScrollStitchStatus.LimitReached : ScrollStitchStatus.AppendedTop,
            _width, TotalHeight, FrameCount, rows);
    }

    /// <summary>
    /// Copies header, body chunks and footer in that order into one buffer and wraps it as a 96 DPI
    /// Bgra32 bitmap; throws before the first frame.
    /// </summary>
    public BitmapSource BuildImage()
    {
        int totalH = TotalHeight;
        if (totalH <= 0) throw new InvalidOperationException("No frames have been captured.");

        var output = new byte[_stride * totalH];
        int offset = 0;

        if (_headerChunk is not null && _headerHeight > 0)
        {
            Buffer.BlockCopy(_headerChunk, 0, output, offset, _headerChunk.Length);
            offset += _headerChunk.Length;
        }

        foreach (var chunk in _bodyChunks)
        {
            Buffer.BlockCopy(chunk, 0, output, offset, chunk.Length);
            offset += chunk.Length;
        }

        if (_footerChunk is not null && _footerHeight > 0)
            Buffer.BlockCopy(_footerChunk, 0, output, offset, _footerChunk.Length);

        var bitmap = BitmapSource.Create(_width, totalH, 96, 96, PixelFormats.Bgra32, null, output, _stride);
        // Freezing makes the bitmap immutable, so it can be used from threads other than the one
        // that built it.
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// Nearest-neighbour downscale that never enlarges, reading the stored chunks in place instead
    /// of building the full image first.
    /// </summary>
    public BitmapSource BuildPreviewImage(int maxWidth = 220, int maxHeight = 1600)
    {
        int totalH = TotalHeight;
        if (totalH <= 0) throw new InvalidOperationException("No frames have been captured.");

        // Example: width 1000, 8000 rows, default limits: scale is min(0.22, 0.2) = 0.2, giving a
        // 200 by 1600 preview.
        double scale = Math.Min(1.0, Math.Min(maxWidth / (double)_width, maxHeight / (double)totalH));
        int previewWidth = Math.Max(1, (int)Math.Round(_width * scale));
        int previewHeight = Math.Max(1, (int)Math.Round(totalH * scale));
        int previewStride = previewWidth * 4;
        var preview = new byte[previewStride * previewHeight];

        var chunks = new List<byte[]>(_bodyChunks.Count + 2);
        if (_headerChunk is not null && _headerHeight > 0)
            chunks.Add(_headerChunk);
        chunks.AddRange(_bodyChunks);
        if (_footerChunk is not null && _footerHeight > 0)
            chunks.Add(_footerChunk);

        var chunkStarts = new int[chunks.Count];
        var chunkRows = new int[chunks.Count];
        int rowCursor = 0;
        for (int i = 0; i < chunks.Count; i++)
        {
            chunkStarts[i] = rowCursor;
            // Row counts come from byte lengths, since header, body and footer chunks differ in
            // height.
            chunkRows[i] = chunks[i].Length / _stride;
            rowCursor += chunkRows[i];
        }

        // Source byte offsets for each preview column are computed once and reused on every row.
        var previewColumns = new int[previewWidth];
        for (int x = 0; x < previewWidth; x++)
            previewColumns[x] = Math.Min(_width - 1, (int)(x / scale)) * 4;

        int chunkIndex = 0;
        for (int y = 0; y < previewHeight; y++)
        {
            int sourceRow = Math.Min(totalH - 1, (int)(y / scale));
            // Source rows grow with y, so the chunk index only moves forward across the whole
            // preview.
            while (chunkIndex + 1 < chunks.Count && sourceRow >= chunkStarts[chunkIndex] + chunkRows[chunkIndex])
                chunkIndex++;

            int sourceRowOffset = (sourceRow - chunkStarts[chunkIndex]) * _stride;
            byte[] chunk = chunks[chunkIndex];
            int destRowOffset = y * previewStride;
            for (int x = 0; x < previewWidth; x++)
            {
                int srcOffset = sourceRowOffset + previewColumns[x];
                int destOffset = destRowOffset + x * 4;
                preview[destOffset] = chunk[srcOffset];
                preview[destOffset + 1] = chunk[srcOffset + 1];
                preview[destOffset + 2] = chunk[srcOffset + 2];
                // Alpha is set opaque; only the colour channels are copied.
                preview[destOffset + 3] = 255;
            }
        }

        var bitmap = BitmapSource.Create(
            previewWidth,
            previewHeight,
            96,
            96,
            PixelFormats.Bgra32,
            null,
            preview,
            previewStride);
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// Turns the unchanged-row runs at both ends into tentative header and footer heights and the
    /// active row range between them.
    /// </summary>
    private (int stickyTop, int stickyBottom, int activeTop, int activeBottom) ResolveActiveRegion(
        double[] rowDiffs, float[] energy)
    {
        int detectedTop = DetectStickyTop(rowDiffs, energy);
        int detectedBottom = DetectStickyBottom(rowDiffs, energy);

        int stickyTopCurrent, stickyBottomCurrent;
        if (!_hasScrolled)
        {
            // First scroll: cap forced freeze to the first/last 30% so short
            // scrolled reveal frames don't swallow content motion into sticky bands.
            int seedMax = (int)(_frameHeight * 0.3);
            // Example: a 700-row frame caps each band at 210 rows.
            stickyTopCurrent = Math.Min(detectedTop, seedMax);
            stickyBottomCurrent = Math.Min(detectedBottom, seedMax);
        }
        else
        {
            // Once locked, sticky edges may only shrink.
            stickyTopCurrent = Math.Min(_stickyTop, detectedTop);
            stickyBottomCurrent = Math.Min(_stickyBottom, detectedBottom);
        }

        int activeTop = stickyTopCurrent;
        int activeBottom = _frameHeight - stickyBottomCurrent;

        // An active range under 24 rows is too short to align, so the bands are dropped and the
        // whole frame is searched.
        if (activeBottom - activeTop < 24)
            return (0, 0, 0, _frameHeight);

        return (stickyTopCurrent, stickyBottomCurrent, activeTop, activeBottom);
    }

    /// <summary>
    /// Called only when rows are about to be added. The first call locks the band heights and moves
    /// the frozen rows out of the body; later calls can only release rows from the bands back into
    /// the body.
    /// </summary>
    private void ApplyStickyBounds(int activeStickyTop, int activeStickyBottom)
    {
        if (!_hasScrolled)
        {
            _stickyTop = activeStickyTop;
            _stickyBottom = activeStickyBottom;
            _hasScrolled = true;

            // Snapshot the frozen header/footer chunks so they survive frame rotation.
            if (_stickyTop > 0)
            {
                _headerChunk = SliceRows(_topFrame!, 0, _stickyTop);
                _headerHeight = _stickyTop;
                // At this point the body is still the first frame alone, so its first _stickyTop
                // rows repeat the header and are removed.
                TrimBodyHead(_stickyTop);
            }
            if (_stickyBottom > 0)
            {
                _footerChunk = SliceRows(_bottomFrame!, _frameHeight - _stickyBottom, _stickyBottom);
                _footerHeight = _stickyBottom;
                TrimBodyTail(_stickyBottom);
            }
        }
        else
        {
            if (activeStickyTop < _stickyTop)
            {
                // Header shrank → promote released rows into the body.
                int shrink = _stickyTop - activeStickyTop;
                if (_headerChunk is not null && shrink > 0)
                {
                    int oldHeader = _headerHeight;
                    int promote = Math.Min(shrink, oldHeader);
                    // Released rows are the bottom of the old header, directly above the body.
                    // Example: header 60 shrinking to 40 moves header rows 40 to 59 to the front
                    // of the body.
                    _bodyChunks.Insert(0, SliceRows(_headerChunk, oldHeader - promote, promote));
                    _bodyHeight += promote;
                    _headerHeight -= promote;
                    _headerChunk = _headerHeight > 0 ? SliceRows(_headerChunk, 0, _headerHeight) : null;
                }
                _stickyTop = activeStickyTop;
            }

            if (activeStickyBottom < _stickyBottom)
            {
                int shrink = _stickyBottom - activeStickyBottom;
                if (_footerChunk is not null && shrink > 0)
                {
                    int oldFooter = _footerHeight;
                    int promote = Math.Min(shrink, oldFooter);
                    // Released rows are the top of the old footer, directly below the body, so
                    // they go to its end.
                    _bodyChunks.Add(SliceRows(_footerChunk, 0, promote));
                    _bodyHeight += promote;
                    _footerHeight -= promote;
                    _footerChunk = _footerHeight > 0
                        ? SliceRows(_footerChunk, promote, _footerHeight)
                        : null;
                }
                _stickyBottom = activeStickyBottom;
            }
        }
    }

    /// <summary>
    /// Finds how far content moved up from prev to curr in the active range, so that prev row
    /// activeTop + shift + r matches curr row activeTop + r. Returns the verified shift and score,
    /// or -1 with double.MaxValue when nothing passes; swapping the frames measures the other
    /// direction.
    /// </summary>
    private (int shift, double score) FindBestVerticalShift(
        byte[] prev, byte[] curr, byte[] prevSig, byte[] currSig,
        float[] prevEnergy, float[] currEnergy, int activeTop, int activeBottom)
    {
        int activeH = activeBottom - activeTop;
        int minOverlap = Math.Clamp(activeH / 8, 24, 120);
        // Every candidate keeps at least minOverlap rows of overlap. Example: active height 800
        // gives minOverlap 100 and shifts 4 to 700. Heights under 28 give no candidate.
        int maxShift = activeH - minOverlap;

        if (maxShift < MinScrollShift) return (-1, double.MaxValue);

        // Probe rows are relative to activeTop and ascending, which lets the inner loop stop at
        // the first one past the overlap.
        int[] probeRows = SelectProbeRows(currEnergy, activeTop, activeH, maxProbes: 84);
        int binCount = _binCount;
        // The twelve lowest coarse scores, kept sorted ascending; unused slots hold shift -1.
        var candidates = new (int shift, double score)[12];
        for (int i = 0; i < candidates.Length; i++)
            candidates[i] = (-1, double.MaxValue);

        // Coarse scan over per-row bin signatures.
        for (int shift = MinScrollShift; shift <= maxShift; shift++)
        {
            // Only the first remaining rows of curr overlap prev at this shift. Example: active
            // height 400, shift 100: probes below row 300 are measured.
            int remaining = activeH - shift;
            double weightedScoreSum = 0;
            double weightSum = 0;
            int measured = 0;

            for (int i = 0; i < probeRows.Length; i++)
            {
                int probeRow = probeRows[i];
                if (probeRow >= remaining) break;

                int prevRow = activeTop + shift + probeRow;
                int currRow = activeTop + probeRow;
                int prevRowStart = prevRow * binCount;
                int currRowStart = currRow * binCount;

                int rowSad = 0;
                for (int b = 0; b < binCount; b++)
                    rowSad += Math.Abs(prevSig[prevRowStart + b] - currSig[currRowStart + b]);

                // Textured rows weigh more: energies 0 and 0 give weight 1, energies 2 and 2 give
                // 3.4.
                double energyWeight = 1.0 + 0.6 * (prevEnergy[prevRow] + currEnergy[currRow]);
                weightedScoreSum += rowSad / (double)binCount * energyWeight;
                weightSum += energyWeight;
                measured++;
            }

            // Shifts with fewer than four measured probes get no score.
            if (measured < 4 || weightSum <= 0) continue;
            double candidateScore = weightedScoreSum / weightSum;

            // The new score replaces the worst slot and moves up; the strict comparisons keep an
            // earlier, smaller shift ahead of a later one with an equal score.
            if (candidateScore < candidates[^1].score)
            {
                candidates[^1] = (shift, candidateScore);
                for (int i = candidates.Length - 1; i > 0 && candidates[i].score < candidates[i - 1].score; i--)
                    (candidates[i], candidates[i - 1]) = (candidates[i - 1], candidates[i]);
            }
        }

        // Fingerprint verification: coarse candidates and expanded ±2 neighbors.
        int bestShift = -1;
        double bestScore = double.MaxValue;
        double bestMeanRowEnergy = 0;
        var tried = new HashSet<int>();

        foreach (var (candidateShift, _) in candidates)
        {
            if (candidateShift < MinScrollShift) continue;

            // Neighbours within two rows are verified too, covering near misses of the coarse
            // scan; the set keeps a shift from being verified twice.
            for (int offset = -2; offset <= 2; offset++)
            {
                int expanded = candidateShift + offset;
                if (expanded < MinScrollShift || expanded > maxShift || !tried.Add(expanded))
                    continue;

                var (score, activeMad, meanRowEnergy) = VerifyShiftRgbTrimmed(
                    prev, curr, prevEnergy, currEnergy, activeTop, activeBottom, expanded);

                // Mean row energy of 1.2 or more counts as textured and gets the looser limit.
                double maxAccepted = meanRowEnergy >= 1.2
                    ? MaxAcceptedMadTextured
                    : MaxAcceptedMadFlat;
                if (score > maxAccepted || activeMad > MaxAcceptedActivePixelMad) continue;

                // A score must beat the best by more than 0.12 to win outright; within 0.12 the
                // smaller shift wins. Example: best 2.00 at shift 40, then 2.10 at shift 20 takes
                // over.
                if (score < bestScore - 0.12
                    || (Math.Abs(score - bestScore) <= 0.12 && expanded < bestShift))
                {
                    bestScore = score;
                    bestShift = expanded;
                    bestMeanRowEnergy = meanRowEnergy;
                }
            }
        }

        // Reject near-flat content whose best match is still imprecise.
        if (bestShift >= MinScrollShift && bestMeanRowEnergy < 0.08 && bestScore > 1.0)
            return (-1, double.MaxValue);

        return (bestShift, bestScore);
    }

    /// <summary>
    /// Returns up to maxProbes row indices relative to activeTop in ascending order: every row when
    /// the range is short, otherwise the highest-energy row of each of maxProbes equal strips.
    /// Example: height 840 and 84 probes gives strips of 10 rows.
    /// </summary>
    private static int[] SelectProbeRows(float[] energy, int activeTop, int activeHeight, int maxProbes)
    {
        if (activeHeight <= maxProbes)
        {
            int[] allRows = new int[activeHeight];
            for (int i = 0; i < activeHeight; i++) allRows[i] = i;
            return allRows;
        }

        var result = new int[maxProbes];
        for (int i = 0; i < maxProbes; i++)
        {
            int start = (int)((long)i * activeHeight / maxProbes);
            int end = Math.Max(start + 1, (int)((long)(i + 1) * activeHeight / maxProbes));
            int bestRow = start;
            float peakEnergy = -1f;
            for (int row = start; row < end; row++)
            {
                float e = energy[activeTop + row];
                // The strict comparison keeps the first row of the strip when energies tie.
                if (e > peakEnergy) { peakEnergy = e; bestRow = row; }
            }
            result[i] = bestRow;
        }
        return result;
    }

    /// <summary>
    /// Compares RGB at the fine columns on up to 120 overlapping rows for shift dy. Returns a
    /// trimmed weighted per-channel mean difference as the score, a trimmed mean over pixels that
    /// stand out from their row's first sampled colour, and the mean row energy that separates
    /// textured from flat content.
    /// </summary>
    private (double score, double activeMad, double meanRowEnergy) VerifyShiftRgbTrimmed(
        byte[] prev, byte[] curr,
        float[] prevEnergy, float[] currEnergy,
        int activeTop, int activeBottom, int dy)
    {
        // Overlap is the active height minus dy; the callers keep it at least minOverlap rows.
        int overlapRows = activeBottom - activeTop - dy;
        int[] fineRows = SelectProbeRows(currEnergy, activeTop, overlapRows, 120);
        var rowMadsNorm = new double[fineRows.Length];
        var rowWeights = new double[fineRows.Length];
        var activeRowDiffs = new List<double>(fineRows.Length);
        double rowEnergySum = 0;

        for (int idx = 0; idx < fineRows.Length; idx++)
        {
            int fineSampleRow = fineRows[idx];
            int prevAbsRow = activeTop + dy + fineSampleRow;
            int currAbsRow = activeTop + fineSampleRow;
            int prevRowStart = prevAbsRow * _stride;
            int currRowStart = currAbsRow * _stride;

            // The current row's colour at the first sample column is the reference for deciding
            // which pixels carry content.
            int refOffset = _fineColumns[0] * 4;
            int refR = curr[currRowStart + refOffset];
            int refG = curr[currRowStart + refOffset + 1];
            int refB = curr[currRowStart + refOffset + 2];

            long rowSad = 0;
            long rowActiveDiff = 0;
            int activePixelCount = 0;

            for (int column = 0; column < _fineColumns.Length; column++)
            {
                int pixelOffset = _fineColumns[column] * 4;
                byte pr = prev[prevRowStart + pixelOffset];
                byte pg = prev[prevRowStart + pixelOffset + 1];
                byte pb = prev[prevRowStart + pixelOffset + 2];
                int cr = curr[currRowStart + pixelOffset];
                int cg = curr[currRowStart + pixelOffset + 1];
                int cb = curr[currRowStart + pixelOffset + 2];

                int diff = Math.Abs(pr - cr) + Math.Abs(pg - cg) + Math.Abs(pb - cb);
                rowSad += diff;

                // A pixel counts as active when its summed channel distance from the reference
                // exceeds 36 in either frame, so content pixels are also measured apart from the
                // background.
                bool prevActive = (Math.Abs(pr - refR) + Math.Abs(pg - refG) + Math.Abs(pb - refB) > 36);
                bool currActive = (Math.Abs(cr - refR) + Math.Abs(cg - refG) + Math.Abs(cb - refB) > 36);

                if (prevActive || currActive)
                {
                    rowActiveDiff += diff;
                    activePixelCount++;
                }
            }

            // Divided by three channels: a row MAD of 10 means each channel differs by 10 on
            // average.
            double rowMad = rowSad / (_fineColumns.Length * 3.0);
            double weight = 0.5 * (prevEnergy[prevAbsRow] + currEnergy[currAbsRow]);
            rowMadsNorm[idx] = rowMad;
            rowWeights[idx] = 1.0 + 0.5 * weight;

            // Accumulate mean row energy as a texture measure.
            rowEnergySum += weight;

            // Rows with fewer than four active pixels add nothing to the active measure.
            if (activePixelCount >= 4)
            {
                activeRowDiffs.Add(rowActiveDiff / (activePixelCount * 3.0));
            }
        }

        if (fineRows.Length == 0) return (double.MaxValue, double.MaxValue, 0.0);

        var texturedMads = new List<double>(fineRows.Length);
        for (int idx = 0; idx < fineRows.Length; idx++)
        {
            // A weight of at least 1.75 means a mean row energy of at least 1.5.
            if (rowWeights[idx] >= 1.75)
                texturedMads.Add(rowMadsNorm[idx]);
        }

        // Sorts the MADs ascending with their weights kept paired.
        Array.Sort(rowMadsNorm, rowWeights);
        // Drops the worst 15 percent before averaging. Example: 120 rows keep the best 102.
        int trimCount = Math.Max(4, (int)(fineRows.Length * 0.85));
        double weightedMadSum = 0;
        double weightSumNorm = 0;
        for (int i = 0; i < trimCount; i++)
        {
            weightedMadSum += rowMadsNorm[i] * rowWeights[i];
            weightSumNorm += rowWeights[i];
        }

        if (weightSumNorm <= 0) return (double.MaxValue, double.MaxValue, 0.0);
        double matchedRowMad = weightedMadSum / weightSumNorm;

        // The textured-row mean over its best 80 percent can only raise the score, so a good match
        // on flat rows cannot hide mismatched textured rows.
        if (texturedMads.Count >= 4)
        {
            texturedMads.Sort();
            int texturedTrim = Math.Max(2, (int)(texturedMads.Count * 0.8));
            double texturedSum = 0;
            for (int i = 0; i < texturedTrim; i++) texturedSum += texturedMads[i];
            matchedRowMad = Math.Max(matchedRowMad, texturedSum / texturedTrim);
        }

        double activeRowMad = 0;
        // With fewer than four active rows the active measure stays 0 and passes its limit.
        if (activeRowDiffs.Count >= 4)
        {
            activeRowDiffs.Sort();
            int activeTrim = Math.Max(2, (int)(activeRowDiffs.Count * 0.8));
            double sumActive = 0;
            for (int i = 0; i < activeTrim; i++) sumActive += activeRowDiffs[i];
            activeRowMad = sumActive / activeTrim;
        }

        double meanRowEnergy = rowEnergySum / fineRows.Length;
        return (matchedRowMad, activeRowMad, meanRowEnergy);
    }

    /// <summary>
    /// Builds one byte per bin per row, the mean luma of the bin's columns, sampling every other
    /// column when the bin is wider than eight. Row energy is the mean absolute luma step between
    /// neighbouring samples inside each bin and serves as a texture measure.
    /// </summary>
    private byte[] ComputeBinSignature(byte[] bgra, out float[] rowEnergy)
    {
        int binCount = _binCount;
        var sig = new byte[_frameHeight * binCount];
        rowEnergy = new float[_frameHeight];

        for (int y = 0; y < _frameHeight; y++)
        {
            int rowStart = y * _stride;
            int rowSigStart = y * binCount;

            long energySum = 0;
            long energyCount = 0;

            for (int b = 0; b < binCount; b++)
            {
                int startCol = _binStarts[b];
                int endCol = _binEnds[b];
                int colStep = (endCol - startCol > 8) ? 2 : 1;

                int lumSum = 0;
                int sampleCount = 0;
                // prevLum resets for each bin, so steps across bin borders are not counted.
                int prevLum = -1;

                for (int x = startCol; x < endCol; x += colStep)
                {
                    int i = rowStart + x * 4;
                    // Integer luma with weights 29, 150 and 77 on B, G and R; they sum to 256, so
                    // the shift by 8 keeps the result within 0 to 255.
                    int lum = (bgra[i] * 29 + bgra[i + 1] * 150 + bgra[i + 2] * 77) >> 8;
                    lumSum += lum;
                    sampleCount++;

                    if (prevLum >= 0)
                    {
                        energySum += Math.Abs(lum - prevLum);
                        energyCount++;
                    }
                    prevLum = lum;
                }

                sig[rowSigStart + b] = sampleCount > 0 ? (byte)(lumSum / sampleCount) : (byte)0;
            }

            rowEnergy[y] = energyCount > 0 ? (float)energySum / energyCount : 0f;
        }

        return sig;
    }

    /// <summary>
    /// Mean absolute bin difference per row between two signatures, comparing the same row index
    /// with no shift.
    /// </summary>
    private double[] ComputeSameRowDiffs(byte[] prevSig, byte[] currSig)
    {
        int binCount = _binCount;
        var rowDiffs = new double[_frameHeight];

        for (int y = 0; y < _frameHeight; y++)
        {
            int rowSigStart = y * binCount;
            int diffSum = 0;

            for (int b = 0; b < binCount; b++)
                diffSum += Math.Abs(prevSig[rowSigStart + b] - currSig[rowSigStart + b]);

            rowDiffs[y] = diffSum / (double)binCount;
        }

        return rowDiffs;
    }

    /// <summary>
    /// A frame counts as changed when the mean row difference over the range is at least 0.35 or at
    /// least six rows differ by 1.5 or more; an empty range never counts.
    /// </summary>
    private static bool HasMeaningfulFrameChange(double[] rowDiffs, int start, int end)
    {
        if (end <= start) return false;

        double sum = 0;
        int changedRows = 0;

        for (int i = start; i < end; i++)
        {
            sum += rowDiffs[i];
            if (rowDiffs[i] >= 1.5) changedRows++;
        }

        return (sum / (end - start)) >= UnchangedFrameThreshold || changedRows >= 6;
    }

    /// <summary>
    /// Counts unchanged rows from the top. The run counts as a band only with at least 12 rows, at
    /// least 3 of them with energy 1.2 or more, because flat rows look unchanged whether or not the
    /// content moved.
    /// </summary>
    private int DetectStickyTop(double[] rowDiffs, float[] energy)
    {
        int fixedRows = 0;
        int texturedFixedRows = 0;

        while (fixedRows < _frameHeight && rowDiffs[fixedRows] <= StickyRowThreshold)
        {
            if (energy[fixedRows] >= 1.2f) texturedFixedRows++;
            fixedRows++;
        }

        if (fixedRows < 12 || texturedFixedRows < 3) return 0;
        return fixedRows;
    }

    /// <summary>
    /// Same rule counted upward from the last row.
    /// </summary>
    private int DetectStickyBottom(double[] rowDiffs, float[] energy)
    {
        int fixedRows = 0;
        int texturedFixedRows = 0;

        for (int y = _frameHeight - 1; y >= 0 && rowDiffs[y] <= StickyRowThreshold; y--)
        {
            if (energy[y] >= 1.2f) texturedFixedRows++;
            fixedRows++;
        }

        if (fixedRows < 12 || texturedFixedRows < 3) return 0;
        return fixedRows;
    }

    /// <summary>
    /// Removes rows from the front of the body, dropping whole chunks and slicing the one partly
    /// covered; stops early if the body runs out.
    /// </summary>
    private void TrimBodyHead(int rowsToRemove)
    {
        int remaining = rowsToRemove;
        while (remaining > 0 && _bodyChunks.Count > 0)
        {
            byte[] chunk = _bodyChunks[0];
            int chunkRows = chunk.Length / _stride;
            if (chunkRows <= remaining)
            {
                _bodyChunks.RemoveAt(0);
                _bodyHeight -= chunkRows;
                remaining -= chunkRows;
            }
            else
            {
                int keep = chunkRows - remaining;
                _bodyChunks[0] = SliceRows(chunk, remaining, keep);
                _bodyHeight -= remaining;
                remaining = 0;
            }
        }
    }

    /// <summary>
    /// Same as TrimBodyHead, working from the end of the body.
    /// </summary>
    private void TrimBodyTail(int rowsToRemove)
    {
        int remaining = rowsToRemove;
        while (remaining > 0 && _bodyChunks.Count > 0)
        {
            byte[] chunk = _bodyChunks[^1];
            int chunkRows = chunk.Length / _stride;
            if (chunkRows <= remaining)
            {
                _bodyChunks.RemoveAt(_bodyChunks.Count - 1);
                _bodyHeight -= chunkRows;
                remaining -= chunkRows;
            }
            else
            {
                int keep = chunkRows - remaining;
                _bodyChunks[^1] = SliceRows(chunk, 0, keep);
                _bodyHeight -= remaining;
                remaining = 0;
            }
        }
    }

    /// <summary>
    /// Copies rows startRow to startRow + rowCount - 1 into a new array of whole rows.
    /// </summary>
    private byte[] SliceRows(byte[] source, int startRow, int rowCount)
    {
        int byteLength = rowCount * _stride;
        var result = new byte[byteLength];
        Buffer.BlockCopy(source, startRow * _stride, result, 0, byteLength);
        return result;
    }

    private static byte[] CopyBytes(byte[] source)
    {
        var copy = new byte[source.Length];
        Buffer.BlockCopy(source, 0, copy, 0, source.Length);
        return copy;
    }

    /// <summary>
    /// Evenly spaced columns from left through right - 1, at most maxSamples of them and never more
    /// than one per column.
    /// </summary>
    private static int[] BuildSampleColumns(int left, int right, int maxSamples)
    {
        int span = Math.Max(1, right - left);
        int sampleCount = Math.Min(span, maxSamples);
        var cols = new int[sampleCount];
        for (int i = 0; i < sampleCount; i++)
            cols[i] = left + (int)((long)i * (span - 1) / Math.Max(1, sampleCount - 1));
        return cols;
    }
}
