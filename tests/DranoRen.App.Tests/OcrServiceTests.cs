using System.Runtime.InteropServices;
using System.Text;
using DranoRen.App.Services;

namespace DranoRen.App.Tests;

public sealed class OcrServiceTests : IDisposable
{
    private readonly string _models = Directory.CreateTempSubdirectory("ocr-tests-").FullName;

    public void Dispose() => Directory.Delete(_models, true);

    [DllImport("libc", SetLastError = true)]
    private static extern int mkfifo(string path, uint mode);

    [Fact]
    public async Task A_call_during_the_warm_up_waits_for_the_models()
    {
        File.WriteAllBytes(Path.Combine(_models, "ch_PP-OCRv4_det_infer.onnx"), IdentityModel());
        File.WriteAllBytes(Path.Combine(_models, "ch_PP-OCRv4_rec_infer.onnx"), IdentityModel());
        // The keys file is a pipe, so the warm-up stays inside its load until the test writes it.
        var keys = Path.Combine(_models, "ppocr_keys_v1.txt");
        Assert.Equal(0, mkfifo(keys, 0b110_000_000));
        using var service = new OcrService(_models);

        service.WarmUpInBackground();
        Task<bool> available;
        // Opening the pipe returns once the warm-up has opened it to read the keys.
        var pipe = Task.Run(() => new FileStream(keys, FileMode.Open, FileAccess.Write));
        using (var writer = new StreamWriter(await pipe.WaitAsync(TimeSpan.FromSeconds(30))))
        {
            available = Task.Run(() => service.IsOnnxAvailable);
            await Task.WhenAny(available, Task.Delay(500));
            writer.Write(string.Join('\n', Enumerable.Range(0, 200).Select(i => $"k{i}")));
        }

        Assert.True(await available);
    }

    /// <summary>
    /// A one-node ONNX model (Identity on float[1]) written as protobuf by hand. It has no
    /// "character" metadata, so the dictionary comes from the keys file.
    /// </summary>
    private static byte[] IdentityModel()
    {
        static byte[] Field(byte tag, params byte[][] parts)
        {
            var body = parts.SelectMany(part => part).ToArray();
            return [tag, (byte)body.Length, .. body];
        }

        static byte[] Text(byte tag, string text) => Field(tag, Encoding.UTF8.GetBytes(text));

        var floatOfOne = Field(0x12, Field(0x0A, [0x08, 0x01], Field(0x12, Field(0x0A, [0x08, 0x01]))));
        var graph = Field(0x3A,
            Field(0x0A, Text(0x0A, "x"), Text(0x12, "y"), Text(0x22, "Identity")),
            Text(0x12, "g"),
            Field(0x5A, Text(0x0A, "x"), floatOfOne),
            Field(0x62, Text(0x0A, "y"), floatOfOne));
        return [0x08, 0x07, .. graph, .. Field(0x42, Text(0x0A, ""), [0x10, 13])];
    }
}
