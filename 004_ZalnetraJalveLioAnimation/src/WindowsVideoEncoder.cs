/*
 * Turns a numbered sequence of PNG frames into an H.264 MP4 by calling Media Foundation COM
 * objects through raw vtable slots instead of interop interfaces. EncodeAsync moves the work to
 * the thread pool. Encode checks the destination, initializes COM around WriteVideo, and moves a
 * temporary file to the final path only if that file is non-empty. WriteVideo sets up a sink
 * writer with an H.264 output type and an RGB32 input type, then reads each frame with ReadFrame
 * and passes it to Submit with computed timestamps. Each native result goes through Check, and
 * each acquired pointer is released in a finally block.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace Zalnetra.JalveLio.Animation {
  /// <summary>
  /// Writes an H.264 MP4 through the installed Windows Media Foundation encoder.
  /// </summary>
  internal static class WindowsVideoEncoder {
    /// <summary>
    /// These are attribute keys and format identifiers for media types. The native setters take
    /// them by ref, so callers copy them into locals first.
    /// </summary>
    private static readonly Guid Major = new Guid(0x48eba18e, 0xf8c9, 0x4687,
      0xbf, 0x11, 0x0a, 0x74, 0xc9, 0xf9, 0x6a, 0x8f);
    private static readonly Guid Subtype = new Guid(0xf7e34c9a, 0x42e8, 0x4714,
      0xb7, 0x4b, 0xcb, 0x29, 0xd7, 0x2c, 0x35, 0xe5);
    private static readonly Guid Video = new Guid(0x73646976, 0x0000, 0x0010,
      0x80, 0x00, 0x00, 0xaa, 0x00, 0x38, 0x9b, 0x71);
    private static readonly Guid H264 = new Guid(0x34363248, 0x0000, 0x0010,
      0x80, 0x00, 0x00, 0xaa, 0x00, 0x38, 0x9b, 0x71);
    private static readonly Guid Rgb32 = new Guid(0x00000016, 0x0000, 0x0010,
      0x80, 0x00, 0x00, 0xaa, 0x00, 0x38, 0x9b, 0x71);
    private static readonly Guid Size = new Guid(0x1652c33d, 0xd6b2, 0x4012,
      0xb8, 0x34, 0x72, 0x03, 0x08, 0x49, 0xa3, 0x7d);
    private static readonly Guid Rate = new Guid(0xc459a2e8, 0x3d2c, 0x4e44,
      0xb1, 0x32, 0xfe, 0xe5, 0x15, 0x6c, 0x7b, 0xb0);
    private static readonly Guid Aspect = new Guid(0xc6376a1e, 0x8d0a, 0x4027,
      0xbe, 0x45, 0x6d, 0x9a, 0x0a, 0xd3, 0x9b, 0xb6);
    private static readonly Guid Interlace = new Guid(0xe2724bb8, 0xe676, 0x4806,
      0xb4, 0xb2, 0xa8, 0xd6, 0xef, 0xb4, 0x4c, 0xcd);
    private static readonly Guid Bitrate = new Guid(0x20332624, 0xfb0d, 0x4d9e,
      0xbd, 0x0d, 0xcb, 0xf6, 0x78, 0x6c, 0x10, 0x2e);

    /// <summary>
    /// Each delegate matches one vtable entry. The interface pointer comes first, and the int
    /// result is an HRESULT for Check.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int NoArg(IntPtr self);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int U32Attr(IntPtr self, ref Guid key, uint value);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int U64Attr(IntPtr self, ref Guid key, ulong value);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int GuidAttr(IntPtr self, ref Guid key, ref Guid value);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int AddStream(IntPtr self, IntPtr type, out uint streamIndex);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int SetInput(IntPtr self, uint index, IntPtr type,
      IntPtr attributes);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int WriteSample(IntPtr self, uint index, IntPtr sample);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int TimeArg(IntPtr self, long value);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int Lock(IntPtr self, out IntPtr data, out uint max,
      out uint current);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int UIntArg(IntPtr self, uint value);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int PointerArg(IntPtr self, IntPtr value);

    [DllImport("ole32.dll", CharSet = CharSet.Unicode)]
    private static extern int CoInitializeEx(IntPtr reserved, uint flags);
    [DllImport("ole32.dll")]
    private static extern void CoUninitialize();
    [DllImport("mfplat.dll")]
    private static extern int MFStartup(uint version, uint flags);
    [DllImport("mfplat.dll")]
    private static extern int MFShutdown();
    [DllImport("mfplat.dll")]
    private static extern int MFCreateMediaType(out IntPtr mediaType);
    [DllImport("mfplat.dll")]
    private static extern int MFCreateSample(out IntPtr sample);
    [DllImport("mfplat.dll")]
    private static extern int MFCreateMemoryBuffer(uint bytes, out IntPtr buffer);
    [DllImport("mfreadwrite.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int MFCreateSinkWriterFromURL(string path,
      IntPtr stream, IntPtr attributes, out IntPtr writer);

    internal static Task<EncodingResult> EncodeAsync(FramePlan plan, string directory,
      string destination, CancellationToken cancellation) {
      // The token passed to Task.Run only stops a task that has not started yet. After that,
      // Encode watches the token itself between frames.
      return Task.Run(() => Encode(plan, directory, destination, cancellation), cancellation);
    }

    private static EncodingResult Encode(FramePlan plan, string directory,
      string destination, CancellationToken cancellation) {
      string output = Path.GetFullPath(destination);
      if (!string.Equals(Path.GetExtension(output), ".mp4",
          StringComparison.OrdinalIgnoreCase)) {
        throw new ArgumentException("The video output must use .mp4.");
      }
      string parent = Path.GetDirectoryName(output);
      if (!Directory.Exists(parent)) {
        throw new DirectoryNotFoundException("The video output folder does not exist.");
      }

      // The temporary name sits in the output folder, so the final Replace or Move is a rename on
      // the same volume. The GUID keeps concurrent runs from colliding.
      string pending = Path.Combine(parent,
        ".zentanor-animation-" + Guid.NewGuid().ToString("N") + ".mp4");
      try {
        Check(CoInitializeEx(IntPtr.Zero, 0));
        try {
          WriteVideo(plan, directory, pending, cancellation);
        } finally {
          CoUninitialize();
        }
        // A cancellation that arrives after the writer finishes still throws here, and the finally
        // block then deletes the complete file.
        cancellation.ThrowIfCancellationRequested();
        long bytes = new FileInfo(pending).Length;
        if (bytes == 0) {
          throw new IOException("The video encoder returned an empty file.");
        }
        // File.Replace requires an existing target, and File.Move throws when the target exists,
        // so the two cases are handled separately.
        if (File.Exists(output)) {
          File.Replace(pending, output, null);
        } else {
          File.Move(pending, output);
        }
        return new EncodingResult { OutputPath = output, Bytes = bytes,
          FrameCount = plan.FrameCount };
      } catch (DllNotFoundException error) {
        throw new InvalidOperationException("Windows media components are unavailable " +
          "on this computer.", error);
      } finally {
        // After a successful Move or Replace the pending path no longer exists, so this removes
        // only files left by a failure.
        if (File.Exists(pending)) File.Delete(pending);
      }
    }

    private static void WriteVideo(FramePlan plan, string directory, string pending,
      CancellationToken cancellation) {
      // MFShutdown in the finally block matches this startup. If startup itself throws, nothing
      // else is attempted.
      Check(MFStartup(0x00020070, 0));
      IntPtr writer = IntPtr.Zero;
      IntPtr inputType = IntPtr.Zero;
      IntPtr outputType = IntPtr.Zero;
      try {
        Check(MFCreateSinkWriterFromURL(pending, IntPtr.Zero, IntPtr.Zero,
          out writer));
        Check(MFCreateMediaType(out outputType));
        Configure(outputType, H264, plan);
        // The bitrate is a quarter of the pixels per second, clamped to between 1,000,000 and
        // 30,000,000. For example, 1920×1080 at 30 fps gives 15,552,000, while 320×240 at 10 fps
        // gives 192,000 and is raised to 1,000,000.
        Guid bitrateKey = Bitrate;
        Check(Method<U32Attr>(outputType, 21)(outputType, ref bitrateKey,
          (uint)Math.Max(1000000L, Math.Min(30000000L,
          (long)plan.Width * plan.Height * plan.Fps / 4))));
        uint stream;
        // The returned stream index is used for SetInput and for every later sample.
        Check(Method<AddStream>(writer, 3)(writer, outputType, out stream));

        Check(MFCreateMediaType(out inputType));
        Configure(inputType, Rgb32, plan);
        Check(Method<SetInput>(writer, 4)(writer, stream, inputType, IntPtr.Zero));
        // This parameterless writer call has to come after both media types are set and before any
        // sample is written.
        Check(Method<NoArg>(writer, 5)(writer));

        // checked makes oversized dimensions throw OverflowException instead of wrapping. One
        // array is reused for every frame.
        byte[] pixels = new byte[checked(plan.Width * plan.Height * 4)];
        for (int index = 0; index < plan.FrameCount; index++) {
          cancellation.ThrowIfCancellationRequested();
          ReadFrame(plan.GetFramePath(directory, index), plan, pixels);
          // Times are in 100-nanosecond units. Start and end are computed separately so rounding
          // does not add up across frames. At 30 fps, frame 2 runs from 666,666 to 1,000,000,
          // giving a duration of 333,334, while frame 1 lasts 333,333.
          long start = index * 10000000L / plan.Fps;
          long end = (index + 1L) * 10000000L / plan.Fps;
          Submit(writer, stream, pixels, start, end - start);
        }
        // This runs only after every frame has been submitted, and it is skipped when any earlier
        // step throws.
        Check(Method<NoArg>(writer, 11)(writer));
      } finally {
        // Release ignores zero pointers, so a setup that failed partway releases only the objects
        // it actually created.
        Release(inputType);
        Release(outputType);
        Release(writer);
        MFShutdown();
      }
    }

    private static void Configure(IntPtr type, Guid subtype, FramePlan plan) {
      // A ref argument cannot point at a static readonly field outside a static constructor, so
      // each key is copied into a local first.
      Guid major = Major, video = Video, sink = Subtype;
      Check(Method<GuidAttr>(type, 24)(type, ref major, ref video));
      Check(Method<GuidAttr>(type, 24)(type, ref sink, ref subtype));
      var size = Size; var rate = Rate; var aspect = Aspect; var interlace = Interlace;
      // Width goes in the upper 32 bits and height in the lower 32 bits. For example, 1920×1080
      // becomes (1920 << 32) | 1080.
      Check(Method<U64Attr>(type, 22)(type, ref size,
        Pair((uint)plan.Width, (uint)plan.Height)));
      Check(Method<U64Attr>(type, 22)(type, ref rate, Pair((uint)plan.Fps, 1)));
      Check(Method<U64Attr>(type, 22)(type, ref aspect, Pair(1, 1)));
      Check(Method<U32Attr>(type, 21)(type, ref interlace, 2));
    }

    /// <summary>
    /// Each frame must exactly match the planned size. No scaling is done, and a mismatch throws.
    /// </summary>
    private static void ReadFrame(string path, FramePlan plan, byte[] pixels) {
      using (var source = new Bitmap(path)) {
        if (source.Width != plan.Width || source.Height != plan.Height) {
          throw new InvalidDataException("A PNG frame does not match the video dimensions.");
        }
        // Cloning converts any source pixel format to four bytes per pixel, which the rowBytes
        // arithmetic relies on.
        using (var copy = source.Clone(new Rectangle(0, 0, plan.Width, plan.Height),
            PixelFormat.Format32bppRgb)) {
          BitmapData data = copy.LockBits(new Rectangle(0, 0, plan.Width, plan.Height),
            ImageLockMode.ReadOnly, PixelFormat.Format32bppRgb);
          try {
            int rowBytes = plan.Width * 4;
            // Rows are copied one at a time because Stride can include padding. They are written
            // in reverse, so source row 0 ends up as the last row of pixels.
            for (int row = 0; row < plan.Height; row++) {
              Marshal.Copy(IntPtr.Add(data.Scan0, row * data.Stride), pixels,
                (plan.Height - 1 - row) * rowBytes, rowBytes);
            }
          } finally {
            copy.UnlockBits(data);
          }
        }
      }
    }

    /// <summary>
    /// Each frame gets its own buffer and sample, and both are released after the write call
    /// returns.
    /// </summary>
    private static void Submit(IntPtr writer, uint stream, byte[] pixels, long time,
      long duration) {
      IntPtr buffer = IntPtr.Zero;
      IntPtr sample = IntPtr.Zero;
      try {
        Check(MFCreateMemoryBuffer((uint)pixels.Length, out buffer));
        IntPtr memory;
        uint maximum, current;
        Check(Method<Lock>(buffer, 3)(buffer, out memory, out maximum, out current));
        try {
          Marshal.Copy(pixels, 0, memory, pixels.Length);
        } finally {
          // Unlocking happens in the finally block, so the buffer is not left locked if the copy
          // throws.
          Check(Method<NoArg>(buffer, 4)(buffer));
        }
        // This sets the buffer's valid length to the full frame size.
        Check(Method<UIntArg>(buffer, 6)(buffer, (uint)pixels.Length));

        Check(MFCreateSample(out sample));
        Check(Method<PointerArg>(sample, 42)(sample, buffer));
        Check(Method<TimeArg>(sample, 36)(sample, time));
        Check(Method<TimeArg>(sample, 38)(sample, duration));
        Check(Method<WriteSample>(writer, 6)(writer, stream, sample));
      } finally {
        Release(sample);
        Release(buffer);
      }
    }

    /// <summary>
    /// This reads the object's first pointer as its vtable, then reads the entry at slot × pointer
    /// size (slot 21 is byte offset 168 on 64-bit). The slot must match the interface layout,
    /// because a wrong slot calls a different function.
    /// </summary>
    private static T Method<T>(IntPtr instance, int slot) where T : class {
      IntPtr table = Marshal.ReadIntPtr(instance);
      return (T)(object)Marshal.GetDelegateForFunctionPointer(
        Marshal.ReadIntPtr(table, slot * IntPtr.Size), typeof(T));
    }

    /// <summary>
    /// The high value is shifted into the upper 32 bits, and the low value fills the lower 32 bits.
    /// </summary>
    private static ulong Pair(uint high, uint low) {
      return ((ulong)high << 32) | low;
    }

    /// <summary>
    /// Only negative HRESULTs throw. Non-negative success codes pass through silently.
    /// </summary>
    private static void Check(int hr) {
      if (hr < 0) Marshal.ThrowExceptionForHR(hr);
    }

    /// <summary>
    /// Zero pointers are skipped, so this can run on members that were never assigned.
    /// </summary>
    private static void Release(IntPtr pointer) {
      if (pointer != IntPtr.Zero) Marshal.Release(pointer);
    }
  }
}
