/*
 * Runs an ONNX model on named float or int64 inputs and returns one float output with its shape.
 * Run pins each OrtIn buffer, wraps it as a tensor over that memory with Ort.Tensor, calls Ort.Run
 * and copies the result through Ort.Floats. Ort.Load must have run first.
 */
using System;
using System.Runtime.InteropServices;

namespace TravelGallery
{
    internal sealed class OrtIn
    {
        public readonly string Name;
        public readonly Array Data;   // float[] albo long[]
        public readonly long[] Shape;
        public OrtIn(string name, float[] data, long[] shape) { Name = name; Data = data; Shape = shape; }
        public OrtIn(string name, long[] data, long[] shape) { Name = name; Data = data; Shape = shape; }
    }

    // Sesja ONNX z wejściami przypiętymi w pamięci (CreateTensorWithDataAsOrtValue wymaga stałego adresu)
    internal sealed class OrtSession : IDisposable
    {
        IntPtr _s;
        public OrtSession(string path) { _s = Ort.CreateSession(path); }

        // Zwraca wskazane wyjście i jego kształt
        public float[] Run(OrtIn[] ins, string outName, out long[] dims)
        {
            var pins = new GCHandle[ins.Length];
            var vals = new IntPtr[ins.Length];
            var names = new string[ins.Length];
            IntPtr output = IntPtr.Zero;
            try
            {
                for (int i = 0; i < ins.Length; i++)
                {
                    bool f = ins[i].Data is float[];
                    names[i] = ins[i].Name;
                    pins[i] = GCHandle.Alloc(ins[i].Data, GCHandleType.Pinned);
                    // Byte length is 4 per float and 8 per long, e.g. 150528 floats give 602112
                    // bytes.
                    vals[i] = Ort.Tensor(pins[i], (long)ins[i].Data.Length * (f ? 4 : 8), ins[i].Shape,
                        f ? 1 /* FLOAT */ : 7 /* INT64 */);
                }
                Ort.Run(_s, names, vals, outName, out output);
                return Ort.Floats(output, out dims);
            }
            finally
            {
                // Each value is released before its pin is freed, so no tensor is left over memory
                // the GC may move. Pins never allocated because of an early failure are skipped.
                Ort.ReleaseValue(output);
                for (int i = 0; i < ins.Length; i++)
                {
                    Ort.ReleaseValue(vals[i]);
                    if (pins[i].IsAllocated) pins[i].Free();
                }
            }
        }

        public void Dispose()
        {
            // Zeroing the handle makes a second Dispose do nothing.
            if (_s != IntPtr.Zero) { Ort.ReleaseSession(_s); _s = IntPtr.Zero; }
        }
    }
}
