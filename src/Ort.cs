/*
 * Binds to the ONNX Runtime C API directly through its function table. Load loads the native
 * library, asks GetApi for the table of ApiVersion, and creates the shared environment and CPU
 * memory info. Every other call turns a table slot into a delegate with Fn and passes the returned
 * status to Check, which throws with the runtime's message. Load must complete before any other
 * member, since Fn reads _api and sessions and tensors use _env and _mem. OrtSession is built on
 * CreateSession, Tensor, Run, Floats and the release methods.
 */
using System;
using System.Runtime.InteropServices;

namespace TravelGallery
{
    // Bindowanie do ONNX Runtime (onnxruntime.dll) przez jego tablicę funkcji.
    // Wszystko wskaźnikowe jako IntPtr.
    internal static class Ort
    {
        /// <summary>
        /// Version passed to GetApi; the index constants are slots in the table it returns.
        /// </summary>
        const uint ApiVersion = 22;
        // Kolejność funkcji w OrtApi; wystarczy interesujący kawałek.
        const int iGetErrorMessage = 2, iCreateEnv = 3, iDisableTelemetry = 6, iCreateSession = 7, iRun = 9,
                  iCreateSessionOptions = 10, iSetGraphOptimization = 23, iSetIntraOpThreads = 24,
                  iCreateTensorWithData = 49, iGetTensorMutableData = 51, iGetDimensionsCount = 61,
                  iGetDimensions = 62, iGetTensorTypeAndShape = 65, iCreateCpuMemoryInfo = 69,
                  iReleaseEnv = 92, iReleaseStatus = 93, iReleaseMemoryInfo = 94, iReleaseSession = 95,
                  iReleaseValue = 96, iReleaseTypeAndShape = 99, iReleaseSessionOptions = 100;

        /// <summary>
        /// Set once by Load and shared by every session and tensor.
        /// </summary>
        static IntPtr _api, _env, _mem;

        /// <summary>
        /// SetLastError lets Load report the Win32 error code after a failed load.
        /// </summary>
        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern IntPtr LoadLibraryExW(string path, IntPtr file, uint flags);
        [DllImport("kernel32", CharSet = CharSet.Ansi, ExactSpelling = true)]
        static extern IntPtr GetProcAddress(IntPtr h, string name);

        // delegaty funkcji OrtApi: wskaźnik z tablicy
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        delegate IntPtr ErrMsgFn(IntPtr status);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        delegate void ReleaseFn(IntPtr p);
        [UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Ansi)]
        delegate IntPtr CreateEnvFn(int level, string logid, out IntPtr env);
        /// <summary>
        /// The model path is passed as a wide string, matching the Windows build of the runtime.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Unicode)]
        delegate IntPtr CreateSessionFn(IntPtr env, string path, IntPtr opts, out IntPtr session);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        delegate IntPtr OutFn(out IntPtr p);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        delegate IntPtr PtrFn(IntPtr p);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        delegate IntPtr PtrIntFn(IntPtr p, int v);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        delegate IntPtr MemInfoFn(int allocType, int memType, out IntPtr info);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        delegate IntPtr CreateTensorFn(IntPtr info, IntPtr data, UIntPtr dataLen, long[] shape,
            UIntPtr shapeLen, int type, out IntPtr value);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        delegate IntPtr RunFn(IntPtr session, IntPtr runOpts, IntPtr[] inNames, IntPtr[] inputs,
            UIntPtr inLen, IntPtr[] outNames, UIntPtr outLen, IntPtr[] outputs);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        delegate IntPtr OutPtrFn(IntPtr p, out IntPtr o);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        delegate IntPtr CountFn(IntPtr p, out UIntPtr n);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        delegate IntPtr DimsFn(IntPtr info, long[] dims, UIntPtr n);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        delegate IntPtr GetApiFn(uint version);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        delegate IntPtr GetApiBaseFn();

        static ErrMsgFn _errMsg;
        static ReleaseFn _relStatus;
        static readonly object Sync = new object();

        /// <summary>
        /// Reads the function pointer at byte offset index * IntPtr.Size, e.g. iRun 9 on a 64-bit
        /// process reads offset 72. A fresh delegate is made on each call.
        /// </summary>
        static T Fn<T>(int index) where T : class
        {
            IntPtr p = Marshal.ReadIntPtr(_api, index * IntPtr.Size);
            return (T)(object)Marshal.GetDelegateForFunctionPointer(p, typeof(T));
        }

        /// <summary>
        /// A zero status means success. The message is copied into a managed string before the
        /// status is released, because the text belongs to the status.
        /// </summary>
        public static void Check(IntPtr status)
        {
            if (status == IntPtr.Zero) return;
            string msg = Marshal.PtrToStringAnsi(_errMsg(status));
            _relStatus(status);
            throw new Exception("ONNX Runtime: " + msg);
        }

        public static void Load(string dll)
        {
            lock (Sync)
            {
                // Later calls return at once, and the lock stops concurrent first calls from
                // loading twice.
                if (_api != IntPtr.Zero) return;
                // LOAD_WITH_ALTERED_SEARCH_PATH: zależności szukane obok dll
                IntPtr h = LoadLibraryExW(dll, IntPtr.Zero, 0x00000008);
                if (h == IntPtr.Zero)
                    throw new Exception(L.FU("nie można wczytać {0} (błąd {1})", dll, Marshal.GetLastWin32Error()));
                // The struct returned by OrtGetApiBase holds the GetApi pointer as its first
                // field.
                IntPtr pBase = GetProcAddress(h, "OrtGetApiBase");
                if (pBase == IntPtr.Zero) throw new Exception("OrtGetApiBase");
                IntPtr ob = ((GetApiBaseFn)Marshal.GetDelegateForFunctionPointer(pBase, typeof(GetApiBaseFn)))();
                var getApi = (GetApiFn)Marshal.GetDelegateForFunctionPointer(Marshal.ReadIntPtr(ob, 0), typeof(GetApiFn));
                IntPtr api = getApi(ApiVersion);
                if (api == IntPtr.Zero) throw new Exception("ONNX Runtime: brak API " + ApiVersion);
                _api = api;

                _errMsg = Fn<ErrMsgFn>(iGetErrorMessage);
                _relStatus = Fn<ReleaseFn>(iReleaseStatus);

                IntPtr env;
                // Failures from here on can be decoded because _errMsg and _relStatus are already
                // set.
                Check(Fn<CreateEnvFn>(iCreateEnv)(3 /* WARNING */, "TravelGallery", out env));
                _env = env;
                Check(Fn<PtrFn>(iDisableTelemetry)(env));
                IntPtr info;
                Check(Fn<MemInfoFn>(iCreateCpuMemoryInfo)(1 /* arena */, 0 /* default */, out info));
                _mem = info;
            }
        }

        /// <summary>
        /// Uses half the processor count for intra-op threads, with a floor of one: 8 gives 4 and 1
        /// gives 1. The caller owns the returned session and frees it with ReleaseSession.
        /// </summary>
        public static IntPtr CreateSession(string path)
        {
            IntPtr opts;
            Check(Fn<OutFn>(iCreateSessionOptions)(out opts));
            try
            {
                Check(Fn<PtrIntFn>(iSetIntraOpThreads)(opts, Math.Max(1, Environment.ProcessorCount / 2)));
                Check(Fn<PtrIntFn>(iSetGraphOptimization)(opts, 99 /* ALL */));
                IntPtr s;
                Check(Fn<CreateSessionFn>(iCreateSession)(_env, path, opts, out s));
                return s;
            }
            finally
            {
                // The options are released whether session creation succeeds or throws.
                Fn<ReleaseFn>(iReleaseSessionOptions)(opts);
            }
        }

        public static void ReleaseSession(IntPtr s) { Fn<ReleaseFn>(iReleaseSession)(s); }

        /// <summary>
        /// Wraps the caller's pinned buffer as a tensor without copying it, so the buffer must stay
        /// pinned until ReleaseValue. bytes is the buffer length in bytes.
        /// </summary>
        public static IntPtr Tensor(GCHandle pinned, long bytes, long[] shape, int type)
        {
            IntPtr v;
            Check(Fn<CreateTensorFn>(iCreateTensorWithData)(_mem, pinned.AddrOfPinnedObject(),
                new UIntPtr((ulong)bytes), shape, new UIntPtr((ulong)shape.Length), type, out v));
            return v;
        }

        /// <summary>
        /// Ignoring zero lets finally blocks release values that were never created.
        /// </summary>
        public static void ReleaseValue(IntPtr v) { if (v != IntPtr.Zero) Fn<ReleaseFn>(iReleaseValue)(v); }

        /// <summary>
        /// Names are marshalled to unmanaged ANSI strings for the call and freed afterwards.
        /// Exactly one output is requested, and the caller owns it and must release it.
        /// </summary>
        public static void Run(IntPtr session, string[] inNames, IntPtr[] inputs, string outName, out IntPtr output)
        {
            var inN = new IntPtr[inNames.Length];
            IntPtr outN = Marshal.StringToHGlobalAnsi(outName);
            try
            {
                for (int i = 0; i < inN.Length; i++) inN[i] = Marshal.StringToHGlobalAnsi(inNames[i]);
                var outs = new IntPtr[1];
                Check(Fn<RunFn>(iRun)(session, IntPtr.Zero, inN, inputs,
                    new UIntPtr((ulong)inputs.Length), new[] { outN }, new UIntPtr(1), outs));
                output = outs[0];
            }
            finally
            {
                // Slots still zero because marshalling stopped partway are skipped.
                foreach (IntPtr n in inN) if (n != IntPtr.Zero) Marshal.FreeHGlobal(n);
                Marshal.FreeHGlobal(outN);
            }
        }

        // Zwraca dane i kształt tensora float.
        public static float[] Floats(IntPtr value, out long[] dims)
        {
            // The shape is read through a type-and-shape object, which is released before the data
            // is read.
            IntPtr info;
            Check(Fn<OutPtrFn>(iGetTensorTypeAndShape)(value, out info));
            UIntPtr n;
            try
            {
                Check(Fn<CountFn>(iGetDimensionsCount)(info, out n));
                dims = new long[(int)n.ToUInt32()];
                Check(Fn<DimsFn>(iGetDimensions)(info, dims, n));
            }
            finally
            {
                Fn<ReleaseFn>(iReleaseTypeAndShape)(info);
            }
            long total = 1;
            // Element count is the product of the dimensions, e.g. [1, 512] gives 512; an empty
            // shape gives 1.
            foreach (long d in dims) total *= d;
            IntPtr data;
            Check(Fn<OutPtrFn>(iGetTensorMutableData)(value, out data));
            var result = new float[total];
            // The copy leaves the result valid after the runtime value is released.
            Marshal.Copy(data, result, 0, (int)total);
            return result;
        }
    }
}
