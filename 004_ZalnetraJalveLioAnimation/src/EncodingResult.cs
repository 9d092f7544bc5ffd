namespace Zalnetra.JalveLio.Animation {
    /// <summary>
    /// What the video encoder wrote: the MP4 file, its size and its frame count.
    /// </summary>
    internal sealed class EncodingResult {
        internal string OutputPath { get; set; }
        internal long Bytes { get; set; }
        internal int FrameCount { get; set; }
    }
}
