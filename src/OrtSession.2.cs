using System;
using System.Runtime.InteropServices;

namespace TravelGallery
{
    /// <summary>
    /// Data is only float[] or long[] because only these two constructors exist.
    /// </summary>
    internal sealed class OrtIn
    {
        public readonly string Name;
        public readonly Array Data;             // float[] lub long[]
        public readonly long[] Shape;
        public OrtIn(string name, float[] data, long[] shape) { Name = name; Data = data; Shape = shape; }
        public OrtIn(string name, long[] data, long[] shape) { Name = name; Data = data; Shape = shape; }
    }

    internal sealed class OrtSession : IDisposable
    {
        nint _s;
        public OrtSession(string path) { _s = Ort.CreateSession(path); }

        public float[] Run(OrtIn[] ins, string outName, out long[] dims)
        {
            var pinned = new GCHandle[ins.Length];
            var vals = new nint[ins.Length];
            var names = new string[ins.Length];
            nint outV = IntPtr.Zero;
            try
            {
                for (int i = 0; i < ins.Length; i++)
                {
                    bool fl = ins[i].Data is float[];
                    names[i] = ins[i].Name;
                    pinned[i] = GCHandle.Alloc(ins[i].Data, GCHandleType.Pinned);
                    // The byte length is the element count times the element size: 4 for float and
                    // 8 for int64, e.g. 3 floats give 12 bytes.
                    vals[i] = Ort.Tensor(pinned[i], (long)ins[i].Data.Length * (fl ? 4 : 8),
                        ins[i].Shape, fl ? 1 /*FLOAT*/ : 7 /*INT64*/);
                }
                Ort.Run(_s, names, vals, outName, out outV);
                return Ort.Floats(outV, out dims);
            }
            finally
            {
                // Tensors are released before their arrays are unpinned, because ORT reads the
                // pinned memory until the release.
                Ort.ReleaseValue(outV);
                for (int i = 0; i < ins.Length; i++)
                {
                    Ort.ReleaseValue(vals[i]);
                    // IsAllocated skips handles that were never created when an earlier input
                    // failed.
                    if (pinned[i].IsAllocated) pinned[i].Free();
                }
            }
        }

        public void Dispose()
        {
            // Resetting _s makes a second Dispose a no-op.
            if (_s != IntPtr.Zero) { Ort.ReleaseSession(_s); _s = IntPtr.Zero; }
        }
    }
}
