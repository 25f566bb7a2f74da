/*
 * Turns a WPF bitmap into recognized text lines plus one joined string. RecognizeAsync copies the
 * pixels to a BGRA byte array on the calling thread, then does the rest on the thread pool. When
 * the ONNX sessions are loaded, a detection model turns a probability map into text boxes, the
 * boxes are batched by width and decoded greedily against a character dictionary, and the lines
 * are grouped into rows and joined. If ONNX is unavailable, or its pass throws anything but
 * cancellation, Windows.Media.Ocr is used instead. Models load at most once per instance, under a
 * lock, triggered by the first recognition, IsOnnxAvailable or WarmUpInBackground. Images taller
 * than 1800 rows are read in overlapping tiles whose repeated lines are merged.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace DranoRen.App.Services;

/// <summary>
/// Native screenshot OCR. Primary engine is PP-OCRv4 (PaddleOCR mobile detection + recognition)
/// executed with ONNX Runtime on the CPU. If the bundled ONNX models or the runtime
/// are unavailable, the service falls back to the built-in Windows.Media.Ocr engine so OCR
/// always works fully offline.
///
/// Reading order is always <c>lines</c> ordered top-to-bottom, then left-to-right.
/// </summary>
public sealed class OcrService : IDisposable
{
    // ---- Detection (PP-OCRv4 DBNet) tuning ----
    private const int DetLimitSideLen = 960;
    /// <summary>
    /// Pixels at or above this probability join a component in ExtractBoxesFromProbMap; lower ones
    /// are treated as background.
    /// </summary>
    private const float DetThreshold = 0.3f;        // pixel probability threshold
    /// <summary>
    /// A component is dropped when the mean probability over its whole bounding rectangle,
    /// background pixels inside it included, is below this.
    /// </summary>
    private const float DetBoxThreshold = 0.52f;    // min mean probability inside a region
    /// <summary>
    /// Scales the margin added around each detected box: margin = area * ratio / perimeter, in
    /// probability-map units.
    /// </summary>
    private const float DetUnclipRatio = 1.65f;     // region expansion
    /// <summary>
    /// Per-channel normalization constants for detection; BuildDetTensor applies index 0 to the
    /// blue byte, 1 to green and 2 to red.
    /// </summary>
    private static readonly float[] DetMean = { 0.485f, 0.456f, 0.406f };
    private static readonly float[] DetStd = { 0.229f, 0.224f, 0.225f };

    // ---- Recognition (PP-OCRv4 SVTR + CTC) tuning ----
    private const int RecImageHeight = 48;
    /// <summary>
    /// Upper clamp on a box's recognition width, so very wide boxes are squeezed horizontally into
    /// this many columns.
    /// </summary>
    private const int RecMaxWidth = 1024;
    /// <summary>
    /// Boxes per recognition run; every sample in a run is padded to the widest one.
    /// </summary>
    private const int RecBatchSize = 6;
    /// <summary>
    /// Lines whose mean per-character score falls below this are discarded in RecognizeTile.
    /// </summary>
    private const float RecMinConfidence = 0.42f;

    // ---- Extreme-aspect screenshot handling (long stitched captures) ----
    private const int LongTileHeight = 1280;
    /// <summary>
    /// Rows shared by consecutive tiles, so a new tile starts every 1140 rows. IsDuplicateInOverlap
    /// also uses it to bound how far above a candidate it looks.
    /// </summary>
    private const int LongTileOverlap = 140;

    /// <summary>
    /// Lazy creates one instance, thread-safely, on the first read of Shared.
    /// </summary>
    private static readonly Lazy<OcrService> SharedInstance = new(() => new OcrService());
    public static OcrService Shared => SharedInstance.Value;

    /// <summary>
    /// Folder that holds the two model files and the keys file.
    /// </summary>
    private readonly string _modelsDir;
    private readonly object _initLock = new();
    /// <summary>
    /// The sessions, input names and dictionary are assigned together, inside the lock, and only
    /// when every loading step succeeded.
    /// </summary>
    private InferenceSession? _detSession;
    private InferenceSession? _recSession;
    private string? _detInputName;
    private string? _recInputName;
    private string[]? _dictionary;
    /// <summary>
    /// Set on the first load attempt whatever its outcome, so a failed or skipped load is never
    /// retried by this instance.
    /// </summary>
    private bool _onnxAttempted;
    private bool _onnxAvailable;
    /// <summary>
    /// Once set, loading is skipped and Dispose returns at once.
    /// </summary>
    private bool _disposed;

    public OcrService(string? modelsDirectory = null)
    {
        // When no folder is passed, Assets/Ocr under the application base directory is used.
        _modelsDir = modelsDirectory ?? System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "Ocr");
    }

    /// <summary>True when the ONNX models + runtime initialized successfully (triggers lazy init).</summary>
    public bool IsOnnxAvailable
    {
        get
        {
            // The first read may block until the models finish loading, including a load already
            // started by another thread.
            EnsureOnnxLoaded();
            return _onnxAvailable;
        }
    }

    /// <summary>Kick off ONNX session initialization on a background thread.</summary>
    public void WarmUpInBackground()
    {
        // This unlocked check only avoids queuing a needless task; EnsureOnnxLoaded checks again
        // under the lock.
        if (_onnxAttempted || _disposed)
        {
            return;
        }

        // Nothing awaits this task. A later recognition either finds the sessions ready or waits
        // on the lock until loading finishes.
        _ = Task.Run(EnsureOnnxLoaded);
    }

    /// <summary>
    /// Recognize text in a screenshot. Prefers PP-OCRv4 ONNX when available; otherwise falls
    /// back to Windows.Media.Ocr. Never returns null.
    /// </summary>
    public Task<OcrResult> RecognizeAsync(BitmapSource source, CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Pixels are copied here, on the caller's thread, because a WPF BitmapSource that is not
        // frozen belongs to the thread that created it; only the byte array crosses to the pool.
        var (bgra, width, height) = ExtractBgra32(source);
        // Passing the token to Task.Run means a token that is already cancelled stops the work
        // before it starts.
        return Task.Run(() => RecognizeCoreAsync(bgra, width, height, cancellation), cancellation);
    }

    /// <summary>
    /// Join CJK lines that were split mid-word by visual wrapping, keeping real paragraph breaks.
    /// </summary>
    public static string MergeLineBreaks(string text)
    {
        // Null, empty or whitespace-only input returns an empty string rather than a run of
        // breaks.
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        var lines = text.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');
        var sb = new StringBuilder(text.Length);
        // Lines are trimmed and rejoined. Blank lines become paragraph breaks, and lines inside a
        // paragraph are joined into one.
        foreach (var raw in lines)
        {
            var line = raw.Trim();
            if (line.Length == 0)
            {
                // Two newlines are added only when text precedes the blank and no break was added
                // yet. Leading blanks are therefore ignored, and a run of blanks gives one break.
                if (sb.Length > 0 && sb[^1] != '\n')
                {
                    sb.Append("\n\n");
                }

                continue;
            }

            if (sb.Length > 0 && sb[^1] != '\n')
            {
                var prev = sb[^1];
                var next = line[0];
                // The seam gets no separator when either side is CJK, and one space otherwise.
                // Example: "hello" then "world" gives "hello world".
                if (IsCjk(prev) || IsCjk(next))
                {
                    // Wrapped CJK line — latent spaces are invalid, merge tightly.
                }
                else
                {
                    sb.Append(' ');
                }
            }

            sb.Append(line);
        }

        // The final Trim removes a paragraph break left behind by trailing blank lines.
        return sb.ToString().Trim();
    }

    // =========================================================================
    // Core pipeline
    // =========================================================================

    private async Task<OcrResult> RecognizeCoreAsync(
        byte[] bgra,
        int width,
        int height,
        CancellationToken cancellation)
    {
        // The reported time covers the whole call, including model loading and any failed ONNX
        // pass before the fallback.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        cancellation.ThrowIfCancellationRequested();

        // Images under 4 pixels on either side skip both engines and return empty text with engine
        // name None.
        if (width < 4 || height < 4)
        {
            return new OcrResult(string.Empty, Array.Empty<OcrLine>(), "None", sw.Elapsed);
        }

        // May wait here until a first load, possibly started by the warm-up, completes.
        EnsureOnnxLoaded();

        // Every piece is checked, not only the flag, because Dispose nulls the sessions without
        // clearing _onnxAvailable.
        if (_onnxAvailable && _detSession is not null && _recSession is not null && _dictionary is not null)
        {
            try
            {
                var onnxLines = RecognizeWithOnnx(bgra, width, height, cancellation);
                // The text is built from the already sorted lines, so the string and the line list
                // share one order.
                var onnxText = AssembleReadingOrderText(onnxLines);
                return new OcrResult(onnxText, onnxLines, "PP-OCRv4 (ONNX)", sw.Elapsed);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so it is not mistaken for an engine failure and routed
                // to the fallback.
                throw;
            }
            catch
            {
                // ONNX path failed for this bitmap — fall through to Windows OCR.
            }
        }

        // Reached when ONNX is unavailable or threw; the result's engine name is the only sign of
        // which path ran.
        var (winText, winLines) = await RecognizeWithWinRtAsync(bgra, width, height, cancellation)
            .ConfigureAwait(false);
        return new OcrResult(winText, winLines, "Windows OCR", sw.Elapsed);
    }

    /// <summary>
    /// Loads both sessions and the dictionary at most once per instance. Every exit after the flag
    /// is set leaves ONNX unavailable unless all steps succeeded.
    /// </summary>
    private void EnsureOnnxLoaded()
    {
        // Here the attempt flag is read only under the lock, so a call that arrives while the warm-up
        // is still loading waits for the models instead of taking ONNX as unavailable.
        if (_disposed)
        {
            return;
        }

        lock (_initLock)
        {
            if (_onnxAttempted || _disposed)
            {
                return;
            }

            _onnxAttempted = true;
            // The file names are fixed; only the folder can be changed.
            var detPath = System.IO.Path.Combine(_modelsDir, "ch_PP-OCRv4_det_infer.onnx");
            var recPath = System.IO.Path.Combine(_modelsDir, "ch_PP-OCRv4_rec_infer.onnx");
            var keysPath = System.IO.Path.Combine(_modelsDir, "ppocr_keys_v1.txt");

            // Missing models end the attempt for good, since _onnxAttempted is already true; files
            // added later are ignored by this instance.
            if (!File.Exists(detPath) || !File.Exists(recPath))
            {
                return;
            }

            try
            {
                // Intra-op threads are ProcessorCount clamped to 2..8. Example: 4 cores give 4, 16
                // cores give 8, and a single core still gets 2.
                var options = new SessionOptions
                {
                    GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL,
                    IntraOpNumThreads = Math.Clamp(Environment.ProcessorCount, 2, 8),
                    InterOpNumThreads = 1,
                    EnableMemoryPattern = true,
                    EnableCpuMemArena = true
                };

                var det = new InferenceSession(detPath, options);
                var rec = new InferenceSession(recPath, options);
                // The recognition session is passed in because its metadata is checked for the
                // character list before the keys file.
                var dict = LoadDictionary(rec, keysPath);
                // Fewer than 100 entries, counting the added blank and space, is treated as no
                // usable dictionary. With neither metadata nor keys file the list is just those 2
                // entries, so the sessions are released and ONNX stays off.
                if (dict.Length < 100)
                {
                    det.Dispose();
                    rec.Dispose();
                    return;
                }

                _detSession = det;
                _recSession = rec;
                // Each model's first declared input receives the single tensor built for it.
                _detInputName = det.InputMetadata.Keys.First();
                _recInputName = rec.InputMetadata.Keys.First();
                _dictionary = dict;
                _onnxAvailable = true;
            }
            catch
            {
                // Any exception while loading leaves ONNX unavailable for the life of the
                // instance.
                _onnxAvailable = false;
            }
        }
    }

    /// <summary>
    /// Load the CTC character dictionary. Prefer metadata embedded in the ONNX file,
    /// fall back to the standalone keys file. Index 0 is the CTC blank, last is " ".
    /// </summary>
    private static string[] LoadDictionary(InferenceSession recSession, string keysPath)
    {
        // The blank takes index 0, so the n-th source entry sits at index n and the class index
        // picked in RecognizeBatch maps straight into this array.
        var list = new List<string>(6700) { string.Empty }; // index 0 = blank

        // Metadata wins when present and not blank; the keys file is read only otherwise, never
        // both.
        if (recSession.ModelMetadata.CustomMetadataMap.TryGetValue("character", out var chars) &&
            !string.IsNullOrWhiteSpace(chars))
        {
            foreach (var c in chars.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n'))
            {
                // Empty entries are skipped, which shifts every later entry down by one index.
                if (c.Length > 0)
                {
                    list.Add(c);
                }
            }
        }
        else if (File.Exists(keysPath))
        {
            foreach (var line in File.ReadLines(keysPath, Encoding.UTF8))
            {
                var c = line.TrimEnd('\r', '\n');
                if (c.Length > 0)
                {
                    list.Add(c);
                }
            }
        }

        // Appended after either source, so the space class is always the last index.
        list.Add(" "); // trailing space class (use_space_char)
        return list.ToArray();
    }

    // =========================================================================
    // ONNX det + rec
    // =========================================================================

    private List<OcrLine> RecognizeWithOnnx(
        byte[] bgra,
        int width,
        int height,
        CancellationToken cancellation)
    {
        // Images up to 1800 rows are read as a single tile with no offset.
        if (height <= 1800)
        {
            return RecognizeTile(bgra, width, height, 0, cancellation);
        }

        // Vertically overlapping tiles so lines cut by a tile seam are never lost.
        var all = new List<OcrLine>();
        var rowBytes = width * 4;
        var stride = LongTileHeight - LongTileOverlap;
        // Example: height 3000 gives tiles at y0 = 0, 1140 and 2280, with heights 1280, 1280 and
        // 720. The third reaches the bottom, so the loop stops.
        for (var y0 = 0; y0 < height; y0 += stride)
        {
            cancellation.ThrowIfCancellationRequested();
            var tileH = Math.Min(LongTileHeight, height - y0);
            if (tileH < 16)
            {
                break;
            }

            var tile = new byte[rowBytes * tileH];
            // Rows are contiguous in the buffer, so a tile is one block copy starting at byte y0 *
            // rowBytes.
            Buffer.BlockCopy(bgra, y0 * rowBytes, tile, 0, tile.Length);
            // The offset makes the tile report Y in full-image coordinates, which the overlap
            // check compares across tiles.
            var found = RecognizeTile(tile, width, tileH, y0, cancellation);
            // A tile's lines are compared only with earlier tiles' lines, so two short boxes of one
            // row in the same tile are never taken for copies of each other.
            var fresh = new List<OcrLine>();
            foreach (var line in found)
            {
                // The check may also replace an earlier kept line with this one when this one
                // reads better; either way the candidate itself is not added.
                if (!IsDuplicateInOverlap(all, line))
                {
                    fresh.Add(line);
                }
            }

            all.AddRange(fresh);

            if (y0 + tileH >= height)
            {
                break;
            }
        }

        // Each tile was sorted on its own, so a final sort merges all tiles into one reading
        // order.
        return SortLinesReadingOrder(all);
    }

    /// <summary>
    /// Decides whether a line from a new tile repeats one already kept, by comparing box centres.
    /// On a match, a candidate with longer text, or equal length and higher confidence, replaces
    /// the kept entry in place, and true is returned either way.
    /// </summary>
    private static bool IsDuplicateInOverlap(List<OcrLine> existing, OcrLine candidate)
    {
        var candCy = candidate.Y + candidate.Height * 0.5;
        var candCx = candidate.X + candidate.Width * 0.5;
        // Scans from the newest lines backwards, since the overlap band sits just above the
        // current tile's lines.
        for (var i = existing.Count - 1; i >= 0; i--)
        {
            var prev = existing[i];
            // Stops at the first earlier line whose bottom edge lies more than LongTileOverlap
            // rows above the candidate's top.
            if (candidate.Y - (prev.Y + prev.Height) > LongTileOverlap)
            {
                break;
            }

            var prevCy = prev.Y + prev.Height * 0.5;
            var prevCx = prev.X + prev.Width * 0.5;
            // Centres must be close on both axes: vertically within 65% of the shorter height (at
            // least 10), horizontally within half the narrower width (at least 40). Example:
            // heights 30 and 28, widths 200 and 180 allow dy < 18.2 and dx < 90.
            if (Math.Abs(candCy - prevCy) < Math.Max(10, Math.Min(prev.Height, candidate.Height) * 0.65) &&
                Math.Abs(candCx - prevCx) < Math.Max(40, Math.Min(prev.Width, candidate.Width) * 0.5))
            {
                if (candidate.Text.Length > prev.Text.Length ||
                    (candidate.Text.Length == prev.Text.Length && candidate.Confidence > prev.Confidence))
                {
                    existing[i] = candidate;
                }

                return true;
            }
        }

        return false;
    }

    private List<OcrLine> RecognizeTile(
        byte[] bgra,
        int width,
        int height,
        int yOffset,
        CancellationToken cancellation)
    {
        var boxes = DetectTextBoxes(bgra, width, height);
        if (boxes.Count == 0)
        {
            // When detection finds nothing in a short strip (at most 120 rows, at least 12 wide),
            // the whole strip is tried as one line.
            if (height <= 120 && width >= 12)
            {
                boxes.Add(new IntBox(0, 0, width, height));
            }
            else
            {
                return [];
            }
        }

        // Sorting by recognition width keeps similar widths in one batch, so little padding is
        // added. The last item of each batch is its widest, which RecognizeBatch relies on.
        var ordered = boxes
            .Select((box, i) => (Box: box, Width: ComputeRecWidth(box), Index: i))
            .OrderBy(x => x.Width)
            .ToArray();

        var lines = new List<OcrLine>(boxes.Count);

        // Example: 14 boxes give batches of 6, 6 and 2.
        for (var start = 0; start < ordered.Length; start += RecBatchSize)
        {
            cancellation.ThrowIfCancellationRequested();
            var count = Math.Min(RecBatchSize, ordered.Length - start);
            var batch = ordered.AsSpan(start, count);
            var results = RecognizeBatch(bgra, width, height, batch);

            for (var i = 0; i < count; i++)
            {
                var (text, confidence) = results[i];
                // Blank or low-scoring results are dropped. The rest keep their detection box,
                // shifted down by yOffset.
                if (string.IsNullOrWhiteSpace(text) || confidence < RecMinConfidence)
                {
                    continue;
                }

                var box = batch[i].Box;
                lines.Add(new OcrLine(text.Trim(), confidence, box.X, box.Y + yOffset, box.Width, box.Height));
            }
        }

        return SortLinesReadingOrder(lines);
    }

    private static int ComputeRecWidth(IntBox box)
    {
        // Recognition width scales with the text box aspect ratio (fixed height of 48).
        var aspect = box.Width / (double)Math.Max(1, box.Height);
        // Example: a 300x40 box has aspect 7.5, and ceil(48 * 7.5) = 360 is already a multiple of
        // 8, so the width is 360. A 20x40 box gives 24, which is raised to the minimum of 32.
        var w = (int)Math.Ceiling(RecImageHeight * aspect);
        w = ((w + 7) / 8) * 8; // multiple of 8
        return Math.Clamp(w, 32, RecMaxWidth);
    }

    // =========================================================================
    // Detection: preprocess -> DBNet -> connected components -> boxes
    // =========================================================================

    private List<IntBox> DetectTextBoxes(
        byte[] bgra,
        int width,
        int height)
    {
        // Images whose longest side exceeds 960 are shrunk so that side becomes 960; smaller
        // images keep their scale.
        var maxSide = Math.Max(width, height);
        var ratio = maxSide > DetLimitSideLen ? DetLimitSideLen / (double)maxSide : 1.0;

        // DBNet works best on sizes that are multiples of 32.
        var resizeW = Math.Max(32, (int)(Math.Round(width * ratio / 32.0) * 32));
        var resizeH = Math.Max(32, (int)(Math.Round(height * ratio / 32.0) * 32));

        var tensor = BuildDetTensor(bgra, width, height, resizeW, resizeH);

        // Only the first output is read. Its dimensions 2 and 3 are taken as the map height and
        // width.
        using var results = _detSession!.Run(new[] { NamedOnnxValue.CreateFromTensor(_detInputName!, tensor) });
        var output = results.First().AsTensor<float>();
        var outH = output.Dimensions[2];
        var outW = output.Dimensions[3];

        // Copy [1,1,H,W] probability map to a flat array (synchronous read).
        var probMap = new float[outW * outH];
        // A dense tensor is copied in one span; any other tensor type is read element by element.
        if (output is DenseTensor<float> dense)
        {
            dense.Buffer.Span.CopyTo(probMap);
        }
        else
        {
            var idx = 0;
            for (var y = 0; y < outH; y++)
            {
                for (var x = 0; x < outW; x++)
                {
                    probMap[idx++] = output[0, 0, y, x];
                }
            }
        }

        // Connected components -> bounding boxes in probability-map space.
        var raw = ExtractBoxesFromProbMap(probMap, outW, outH);

        // Scale boxes back to original image space.
        var scaleX = width / (double)outW;
        var scaleY = height / (double)outH;
        var scaled = new List<IntBox>(raw.Count);
        foreach (var b in raw)
        {
            double wD = b.Width;
            double hD = b.Height;
            var area = wD * hD;
            var perimeter = Math.Max(1, 2 * (wD + hD));
            // Example: a 100x10 map box gives 1000 * 1.65 / 220 = 7.5. That is 8.625 map pixels of
            // margin on each side in x and 7.125 in y, before scaling.
            var expand = area * DetUnclipRatio / perimeter;
            var expandX = expand * 1.15;
            var expandY = expand * 0.95;

            // Corners are floored and ceiled outward, then clamped into the image, with the far
            // corner kept at least one pixel past the near one.
            var x1 = Math.Clamp((int)Math.Floor((b.X - expandX) * scaleX), 0, width - 1);
            var y1 = Math.Clamp((int)Math.Floor((b.Y - expandY) * scaleY), 0, height - 1);
            var x2 = Math.Clamp((int)Math.Ceiling((b.X + b.Width + expandX) * scaleX), x1 + 1, width);
            var y2 = Math.Clamp((int)Math.Ceiling((b.Y + b.Height + expandY) * scaleY), y1 + 1, height);

            // Boxes under 6 pixels on either side after scaling are dropped.
            if (x2 - x1 >= 6 && y2 - y1 >= 6)
            {
                scaled.Add(new IntBox(x1, y1, x2 - x1, y2 - y1));
            }
        }

        return scaled;
    }

    /// <summary>
    /// Resizes BGRA pixels to dstW x dstH with bilinear sampling and writes three normalized
    /// channel planes as [1,3,H,W]; alpha is ignored.
    /// </summary>
    private static DenseTensor<float> BuildDetTensor(byte[] bgra, int srcW, int srcH, int dstW, int dstH)
    {
        var tensor = new float[3 * dstH * dstW];
        var plane = dstH * dstW;
        var srcStride = srcW * 4;
        var scaleX = srcW / (double)dstW;
        var scaleY = srcH / (double)dstH;

        // OpenCV-style 0..255 normalization: (v*scale - mean) / std
        var a0 = 1f / (255f * DetStd[0]);
        var a1 = 1f / (255f * DetStd[1]);
        var a2 = 1f / (255f * DetStd[2]);
        var c0 = -DetMean[0] / DetStd[0];
        var c1 = -DetMean[1] / DetStd[1];
        var c2 = -DetMean[2] / DetStd[2];

        for (var y = 0; y < dstH; y++)
        {
            // Pixel-centre mapping: output row y samples source row (y+0.5)*scale-0.5, clamped to
            // the image. y1 is clamped too, so the bottom row blends with itself.
            var sy = Math.Min(srcH - 1, Math.Max(0.0, (y + 0.5) * scaleY - 0.5));
            var y0 = (int)sy;
            var y1 = Math.Min(srcH - 1, y0 + 1);
            var fy = (float)(sy - y0);
            var wy0 = 1f - fy;

            var dstRow = y * dstW;

            for (var x = 0; x < dstW; x++)
            {
                var sx = Math.Min(srcW - 1, Math.Max(0.0, (x + 0.5) * scaleX - 0.5));
                var x0 = (int)sx;
                var x1 = Math.Min(srcW - 1, x0 + 1);
                var fx = (float)(sx - x0);
                var wx0 = 1f - fx;

                var i00 = y0 * srcStride + x0 * 4;
                var i10 = y0 * srcStride + x1 * 4;
                var i01 = y1 * srcStride + x0 * 4;
                var i11 = y1 * srcStride + x1 * 4;

                // The four neighbours are weighted by the fractional offsets, and the weights sum
                // to 1.
                var w00 = wx0 * wy0;
                var w10 = fx * wy0;
                var w01 = wx0 * fy;
                var w11 = fx * fy;

                var blue = bgra[i00] * w00 + bgra[i10] * w10 + bgra[i01] * w01 + bgra[i11] * w11;
                var green = bgra[i00 + 1] * w00 + bgra[i10 + 1] * w10 + bgra[i01 + 1] * w01 + bgra[i11 + 1] * w11;
                var red = bgra[i00 + 2] * w00 + bgra[i10 + 2] * w10 + bgra[i01 + 2] * w01 + bgra[i11 + 2] * w11;

                var p = dstRow + x;
                // Planes follow the byte order: plane 0 takes blue, plane 1 green and plane 2 red.
                tensor[p] = blue * a0 + c0;
                tensor[plane + p] = green * a1 + c1;
                tensor[2 * plane + p] = red * a2 + c2;
            }
        }

        return new DenseTensor<float>(tensor, [1, 3, dstH, dstW]);
    }

    /// <summary>
    /// 8-connected component labeling over the DBNet probability map, producing one
    /// axis-aligned box per sufficiently-confident text region.
    /// </summary>
    private static List<IntBox> ExtractBoxesFromProbMap(float[] probMap, int w, int h)
    {
        // An explicit stack sized to the whole map replaces recursion. A pixel is marked visited
        // when pushed, so it enters the stack at most once and the stack cannot overflow.
        var visited = new byte[w * h];
        var stack = new int[w * h];
        var boxes = new List<IntBox>();

        for (var sy = 0; sy < h; sy++)
        {
            for (var sx = 0; sx < w; sx++)
            {
                var start = sy * w + sx;
                // Pixels of a rejected component stay visited, so they never seed another
                // component.
                if (visited[start] != 0 || probMap[start] < DetThreshold)
                {
                    continue;
                }

                visited[start] = 1;
                var top = 0;
                var count = 0;
                stack[top++] = start;

                var minX = sx;
                var maxX = sx;
                var minY = sy;
                var maxY = sy;

                while (top > 0)
                {
                    var idx = stack[--top];
                    // Row and column are recovered from the flat index.
                    var cy = idx / w;
                    var cx = idx - cy * w;
                    count++;

                    if (cx < minX) minX = cx;
                    if (cx > maxX) maxX = cx;
                    if (cy < minY) minY = cy;
                    if (cy > maxY) maxY = cy;

                    for (var dy = -1; dy <= 1; dy++)
                    {
                        var ny = cy + dy;
                        // The unsigned compare rejects both -1 and indices past the edge in one
                        // test.
                        if ((uint)ny >= (uint)h)
                        {
                            continue;
                        }

                        var row = ny * w;
                        for (var dx = -1; dx <= 1; dx++)
                        {
                            if (dx == 0 && dy == 0)
                            {
                                continue;
                            }

                            var nx = cx + dx;
                            if ((uint)nx >= (uint)w)
                            {
                                continue;
                            }

                            var nIdx = row + nx;
                            if (visited[nIdx] != 0 || probMap[nIdx] < DetThreshold)
                            {
                                continue;
                            }

                            visited[nIdx] = 1;
                            stack[top++] = nIdx;
                        }
                    }
                }

                var bw = maxX - minX + 1;
                var bh = maxY - minY + 1;
                // Components under 3 map pixels wide or tall, or with fewer than 6 pixels, are
                // discarded as noise.
                if (bw < 3 || bh < 3 || count < 6)
                {
                    continue;
                }

                // Mean probability inside the box: reject weak / speckled regions.
                var sum = 0.0;
                for (var yy = minY; yy <= maxY; yy++)
                {
                    var row = yy * w;
                    for (var xx = minX; xx <= maxX; xx++)
                    {
                        sum += probMap[row + xx];
                    }
                }

                // Example: a 10x4 box summing to 22 has mean 0.55 and is kept; summing to 20 gives
                // 0.5 and is dropped.
                if (sum / (bw * bh) < DetBoxThreshold)
                {
                    continue;
                }

                boxes.Add(new IntBox(minX, minY, bw, bh));
            }
        }

        return boxes;
    }

    // =========================================================================
    // Recognition: batched (dynamic-width) CTC decoding
    // =========================================================================

    private (string Text, float Confidence)[] RecognizeBatch(
        byte[] bgra,
        int imgW,
        int imgH,
        ReadOnlySpan<(IntBox Box, int Width, int Index)> batch)
    {
        var n = batch.Length;
        // The batch is sorted by width, so its last entry is the widest and sets the tensor width.
        var batchW = batch[^1].Width;

        var tensor = BuildRecBatchTensor(bgra, imgW, imgH, batch, batchW, RecImageHeight);
        using var results = _recSession!.Run(new[] { NamedOnnxValue.CreateFromTensor(_recInputName!, tensor) });
        var output = results.First().AsTensor<float>(); // [N, T, C]
        var time = output.Dimensions[1];
        var classes = output.Dimensions[2];
        var dict = _dictionary!;

        var dense = output as DenseTensor<float>;
        // The empty span selects the indexer path below when the output is not dense.
        var buffer = dense is not null ? dense.Buffer.Span : ReadOnlySpan<float>.Empty;

        var texts = new (string Text, float Confidence)[n];
        var perSample = time * classes;

        for (var sample = 0; sample < n; sample++)
        {
            var sb = new StringBuilder(time);
            var last = 0;
            var confSum = 0.0;
            var confCount = 0;
            var sampleOffset = sample * perSample;

            // Time steps beyond the real sample width are padding — skip them.
            var validSteps = Math.Min(time, (int)Math.Ceiling(time * (batch[sample].Width / (double)batchW)) + 1);

            // Example: 40 time steps for a sample 240 wide in a 480-wide batch read ceil(20) + 1 =
            // 21 steps.
            for (var t = 0; t < validSteps; t++)
            {
                var best = 0;
                var bestVal = float.NegativeInfinity;

                if (!buffer.IsEmpty)
                {
                    var row = buffer.Slice(sampleOffset + t * classes, classes);
                    for (var c = 0; c < row.Length; c++)
                    {
                        var v = row[c];
                        if (v > bestVal)
                        {
                            bestVal = v;
                            best = c;
                        }
                    }
                }
                else
                {
                    for (var c = 0; c < classes; c++)
                    {
                        var v = output[sample, t, c];
                        if (v > bestVal)
                        {
                            bestVal = v;
                            best = c;
                        }
                    }
                }

                // A class held over adjacent steps is emitted once. A blank between two equal
                // classes lets the second one through, so doubled letters survive.
                if (best != 0 && best != last)
                {
                    // A class index past the dictionary is emitted as a space.
                    sb.Append(best < dict.Length ? dict[best] : " ");
                    // Confidence averages the top scores, clamped to 0..1, of emitted characters
                    // only. A sample that emits nothing scores 0.
                    confSum += Math.Clamp(bestVal, 0f, 1f);
                    confCount++;
                }

                last = best;
            }

            var conf = confCount > 0 ? (float)(confSum / confCount) : 0f;
            texts[sample] = (sb.ToString(), conf);
        }

        return texts;
    }

    /// <summary>
    /// Builds an [N,3,48,batchW] tensor. Each box is stretched to its own recognition width and 48
    /// rows; columns from that width to batchW stay 0, which is mid-grey after this normalization.
    /// </summary>
    private static DenseTensor<float> BuildRecBatchTensor(
        byte[] bgra,
        int imgW,
        int imgH,
        ReadOnlySpan<(IntBox Box, int Width, int Index)> batch,
        int batchW,
        int dstH)
    {
        var n = batch.Length;
        var plane = dstH * batchW;
        var sampleLen = 3 * plane;
        var tensor = new float[n * sampleLen];
        var srcStride = imgW * 4;

        for (var sample = 0; sample < n; sample++)
        {
            var box = batch[sample].Box;
            var realW = batch[sample].Width;
            var sampleOffset = sample * sampleLen;
            var scaleX = box.Width / (double)realW;
            var scaleY = box.Height / (double)dstH;

            for (var y = 0; y < dstH; y++)
            {
                // The source offset is clamped inside the box before the box origin is added, then
                // clamped to the image, so samples stay within the box.
                var sy = box.Y + Math.Clamp((y + 0.5) * scaleY - 0.5, 0, Math.Max(0, box.Height - 1));
                var y0 = Math.Clamp((int)sy, 0, imgH - 1);
                var y1 = Math.Clamp(y0 + 1, 0, imgH - 1);
                var fy = (float)(sy - y0);
                var wy0 = 1f - fy;
                var dstRow = sampleOffset + y * batchW;
                var srcRow0 = y0 * srcStride;
                var srcRow1 = y1 * srcStride;

                for (var x = 0; x < realW; x++)
                {
                    var sx = box.X + Math.Clamp((x + 0.5) * scaleX - 0.5, 0, Math.Max(0, box.Width - 1));
                    var x0 = Math.Clamp((int)sx, 0, imgW - 1);
                    var x1 = Math.Clamp(x0 + 1, 0, imgW - 1);
                    var fx = (float)(sx - x0);
                    var wx0 = 1f - fx;

                    var i00 = srcRow0 + x0 * 4;
                    var i10 = srcRow0 + x1 * 4;
                    var i01 = srcRow1 + x0 * 4;
                    var i11 = srcRow1 + x1 * 4;

                    var w00 = wx0 * wy0;
                    var w10 = fx * wy0;
                    var w01 = wx0 * fy;
                    var w11 = fx * fy;

                    var blue = bgra[i00] * w00 + bgra[i10] * w10 + bgra[i01] * w01 + bgra[i11] * w11;
                    var green = bgra[i00 + 1] * w00 + bgra[i10 + 1] * w10 + bgra[i01 + 1] * w01 + bgra[i11 + 1] * w11;
                    var red = bgra[i00 + 2] * w00 + bgra[i10 + 2] * w10 + bgra[i01 + 2] * w01 + bgra[i11 + 2] * w11;

                    var p = dstRow + x;
                    // PaddleOCR rec normalization: (v/255 - 0.5) / 0.5
                    tensor[p] = blue * (1f / 255f) * 2f - 1f;
                    tensor[plane + p] = green * (1f / 255f) * 2f - 1f;
                    tensor[2 * plane + p] = red * (1f / 255f) * 2f - 1f;
                }
            }
        }

        return new DenseTensor<float>(tensor, [n, 3, dstH, batchW]);
    }

    // =========================================================================
    // Reading order
    // =========================================================================

    /// <summary>
    /// Stable top-to-bottom, left-to-right ordering: bucket detected boxes into visual rows
    /// first, then order left-to-right inside each row.
    /// </summary>
    private static List<OcrLine> SortLinesReadingOrder(List<OcrLine> lines)
    {
        // With zero or one line the list is returned as is.
        if (lines.Count <= 1)
        {
            return lines;
        }

        // Sorts the passed list in place by top edge, so the caller's list is reordered too.
        lines.Sort((a, b) => a.Y.CompareTo(b.Y));

        var rows = new List<List<OcrLine>>();
        foreach (var line in lines)
        {
            var lineCenter = line.Y + line.Height * 0.5;
            var placed = false;

            foreach (var row in rows)
            {
                var anchor = row[0];
                var anchorCenter = anchor.Y + anchor.Height * 0.5;
                // A line joins the first row whose first member's centre lies within 55% of the
                // shorter height, and at least 8 pixels. Example: heights 20 and 24 give a
                // tolerance of 11, so centres 100 and 110 share a row.
                var tolerance = Math.Max(8, Math.Min(line.Height, anchor.Height) * 0.55);
                if (Math.Abs(lineCenter - anchorCenter) <= tolerance)
                {
                    row.Add(line);
                    placed = true;
                    break;
                }
            }

            if (!placed)
            {
                rows.Add([line]);
            }
        }

        var ordered = new List<OcrLine>(lines.Count);
        foreach (var row in rows)
        {
            // Within each row, lines are ordered by left edge.
            row.Sort((a, b) => a.X.CompareTo(b.X));
            ordered.AddRange(row);
        }

        return ordered;
    }

    private static string AssembleReadingOrderText(List<OcrLine> lines)
    {
        if (lines.Count == 0)
        {
            return string.Empty;
        }

        var sb = new StringBuilder();
        OcrLine? previous = null;

        foreach (var line in lines)
        {
            if (previous is not null)
            {
                var prevCenter = previous.Y + previous.Height * 0.5;
                var curCenter = line.Y + line.Height * 0.5;
                // Uses the same tolerance as SortLinesReadingOrder, but against the previous line
                // rather than the row's first member.
                var rowTolerance = Math.Max(8, Math.Min(previous.Height, line.Height) * 0.55);
                var sameRow = Math.Abs(curCenter - prevCenter) <= rowTolerance;

                if (sameRow)
                {
                    // Same visual line — a wide gap always gets a space; otherwise CJK
                    // neighbours stay tight (no artificial space between ideographs).
                    var gap = line.X - (previous.X + previous.Width);
                    // A gap wider than a quarter of the previous height (at least 4 pixels) forces
                    // a space. Example: a 40-pixel-tall line needs a gap over 10.
                    var needsSpace = gap > Math.Max(4, previous.Height * 0.25);
                    // Otherwise a space is added only when neither side of the seam is CJK. Line
                    // text is never empty here, because blank results were dropped earlier.
                    if (needsSpace || (!IsCjk(previous.Text[^1]) && !IsCjk(line.Text[0])))
                    {
                        sb.Append(' ');
                    }
                }
                else
                {
                    // A row change becomes a single newline.
                    sb.Append('\n');
                }
            }

            sb.Append(line.Text);
            previous = line;
        }

        return sb.ToString().Trim();
    }

    // =========================================================================
    // Windows.Media.Ocr fallback
    // =========================================================================

    private static async Task<(string Text, List<OcrLine> Lines)> RecognizeWithWinRtAsync(
        byte[] bgra,
        int width,
        int height,
        CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();

        // Tries an engine for the user's profile languages first, then the first installed
        // recognizer language that yields one.
        var engine = OcrEngine.TryCreateFromUserProfileLanguages()
                     ?? OcrEngine.AvailableRecognizerLanguages
                         .Select(OcrEngine.TryCreateFromLanguage)
                         .FirstOrDefault(e => e is not null);

        // With no engine available, an empty result is returned rather than an error.
        if (engine is null)
        {
            return (string.Empty, []);
        }

        using var softwareBitmap = new SoftwareBitmap(BitmapPixelFormat.Bgra8, width, height, BitmapAlphaMode.Premultiplied);
        // ExtractBgra32 produces tight 4-byte BGRA rows, matching the Bgra8 bitmap, so one buffer
        // copy fills it.
        softwareBitmap.CopyFromBuffer(bgra.AsBuffer());

        // The token passes through AsTask, so cancelling it cancels the WinRT operation.
        var result = await engine.RecognizeAsync(softwareBitmap).AsTask(cancellation).ConfigureAwait(false);

        var lines = new List<OcrLine>(result.Lines.Count);
        var sb = new StringBuilder();

        foreach (var line in result.Lines)
        {
            var cleaned = CleanWinRtLine(line.Words.Select(w => w.Text));
            if (string.IsNullOrWhiteSpace(cleaned))
            {
                continue;
            }

            // Position comes from the first word, and the size covers only that word. A line with
            // no words gets an all-zero box.
            var bounds = line.Words.Count > 0 ? line.Words[0].BoundingRect : default;
            // No score is read from the engine here, so every line stores a fixed 0.85.
            lines.Add(new OcrLine(cleaned, 0.85f, (int)bounds.X, (int)bounds.Y, (int)bounds.Width, (int)bounds.Height));

            // Lines are joined in the engine's order with newlines and are not re-sorted.
            if (sb.Length > 0)
            {
                sb.Append('\n');
            }

            sb.Append(cleaned);
        }

        return (sb.ToString(), lines);
    }

    /// <summary>
    /// Windows.Media.Ocr reports CJK words with latent spaces; remove artificial spaces
    /// between ideographs while keeping spaces between Latin words.
    /// </summary>
    internal static string CleanWinRtLine(IEnumerable<string> words)
    {
        var sb = new StringBuilder();
        foreach (var word in words)
        {
            if (string.IsNullOrEmpty(word))
            {
                continue;
            }

            // A space is added unless both the last character so far and the word's first
            // character are CJK.
            if (sb.Length > 0 && (!IsCjk(sb[^1]) || !IsCjk(word[0])))
            {
                sb.Append(' ');
            }

            sb.Append(word);
        }

        return sb.ToString().Trim();
    }

    /// <summary>
    /// Covers the Unicode blocks for CJK unified ideographs, extension A, hiragana and katakana,
    /// halfwidth and fullwidth forms, and CJK symbols and punctuation. Fullwidth Latin letters
    /// therefore count as CJK.
    /// </summary>
    private static bool IsCjk(char ch) =>
        ch is >= '\u4E00' and <= '\u9FFF'
           or >= '\u3400' and <= '\u4DBF'
           or >= '\u3040' and <= '\u30FF'
           or >= '\uFF00' and <= '\uFFEF'
           or >= '\u3000' and <= '\u303F';

    // =========================================================================
    // Pixel extraction / lifecycle
    // =========================================================================

    private static (byte[] Bgra, int Width, int Height) ExtractBgra32(BitmapSource source)
    {
        // Other formats are converted so the rest of the code can assume 4 bytes per pixel in B,
        // G, R, A order.
        var converted = source.Format == PixelFormats.Bgra32
            ? source
            : new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);

        var width = converted.PixelWidth;
        var height = converted.PixelHeight;
        // The stride is exactly width * 4 with no padding, which every row offset in the pipeline
        // assumes.
        var stride = width * 4;
        var pixels = new byte[stride * height];
        converted.CopyPixels(pixels, stride, 0);
        return (pixels, width, height);
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // The sessions are released and nulled while _onnxAttempted stays true, so this instance
        // never reloads them and later calls use Windows OCR.
        _disposed = true;
        _detSession?.Dispose();
        _recSession?.Dispose();
        _detSession = null;
        _recSession = null;
    }

    /// <summary>
    /// A pixel rectangle: in probability-map units inside ExtractBoxesFromProbMap, in image units
    /// everywhere else.
    /// </summary>
    private readonly record struct IntBox(int X, int Y, int Width, int Height);
}
