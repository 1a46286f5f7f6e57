using System;
using System.Runtime.InteropServices;

namespace TravelGallery
{
    // Minimalny, ręczny most do onnxruntime.dll (ORT API v22) - bez żadnego NuGet-a:
    // wskaźnik na obiekt ORT to po prostu adres w pamięci, a metody odpala się przez tabelę
    // funkcji wyliczaną ze struktury OrtApi (jak w języku C).
    internal static class Ort
    {
        const uint ApiVersion = 22;
        /// <summary>
        /// Slot indices in the OrtApi function table for version 22; a different ApiVersion needs
        /// the indices checked against that table layout.
        /// </summary>
        const int iGetErrorMessage = 2, iCreateEnv = 3, iDisableTelemetry = 6, iCreateSession = 7;
        const int iRun = 9, iCreateSessionOptions = 10, iSetGraphOptimization = 23, iSetIntraOpThreads = 24;
        const int iCreateTensorWithData = 49, iGetTensorMutableData = 51;
        const int iGetDimensionsCount = 61, iGetDimensions = 62, iGetTensorTypeAndShape = 65, iCreateCpuMemoryInfo = 69;
        const int iReleaseEnv = 92, iReleaseStatus = 93, iReleaseMemoryInfo = 94, iReleaseSession = 95;
        const int iReleaseValue = 96, iReleaseTypeAndShape = 99, iReleaseSessionOptions = 100;

        /// <summary>
        /// Set once by Load and shared by every session; Load must run before any other member.
        /// </summary>
        static nint _api, _env, _mem;
        static ErrMsgFn _errMsg;
        static ReleaseFn _relStatus;
        static readonly object Sync = new object();

        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern nint LoadLibraryExW(string path, nint file, uint flags);
        [DllImport("kernel32", ExactSpelling = true, CharSet = CharSet.Ansi)]
        static extern nint GetProcAddress(nint h, string name);

        [UnmanagedFunctionPointer(CallingConvention.Winapi)] delegate nint GetApiBaseFn();
        [UnmanagedFunctionPointer(CallingConvention.Winapi)] delegate nint GetApiFn(uint version);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)] delegate nint ErrMsgFn(nint status);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)] delegate void ReleaseFn(nint p);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)] delegate nint PtrFn(nint p);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)] delegate nint PtrIntFn(nint p, int v);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)] delegate nint OutFn(out nint p);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)] delegate nint OutPtrFn(nint p, out nint o);
        [UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Ansi)] delegate nint CreateEnvFn(int level, string logid, out nint env);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)] delegate nint MemInfoFn(int allocType, int memType, out nint info);
        [UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Unicode)]
        delegate nint CreateSessionFn(nint env, string path, nint opts, out nint session);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        delegate nint CreateTensorFn(nint info, nint data, nuint dataLen, long[] shape, nuint shapeLen, int type, out nint value);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        delegate nint RunFn(nint session, nint runOpts, nint[] inNames, nint[] inputs, nuint inLen,
            nint[] outNames, nuint outLen, nint[] outputs);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        delegate nint CountFn(nint p, out nuint n);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        delegate nint DimsFn(nint info, long[] dims, nuint n);

        static T Fn<T>(int index) where T : class
        {
            // Each slot is one pointer wide, so slot 9 sits at byte 72 in a 64-bit process.
            nint p = Marshal.ReadIntPtr(_api, index * IntPtr.Size);
            return Marshal.GetDelegateForFunctionPointer(p, typeof(T)) as T;
        }

        public static void Check(nint status)
        {
            if (status == IntPtr.Zero) return;
            // The message text is copied before the status is released, because the text belongs
            // to the status object.
            string msg = Marshal.PtrToStringAnsi(_errMsg(status));
            _relStatus(status);
            throw new Exception("ONNX Runtime: " + msg);
        }

        public static void Load(string dll)
        {
            lock (Sync)
            {
                if (_api != IntPtr.Zero) return;
                // With this flag, the DLL's own dependencies are searched first in the DLL's
                // folder.
                nint lib = LoadLibraryExW(dll, IntPtr.Zero, 0x8 /*LOAD_WITH_ALTERED_SEARCH_PATH*/);
                if (lib == IntPtr.Zero) throw new Exception(L.FU("nie można wczytać {0} (błąd {1})", dll, Marshal.GetLastWin32Error()));
                nint bp = GetProcAddress(lib, "OrtGetApiBase");
                if (bp == IntPtr.Zero) throw new Exception("OrtGetApiBase");
                nint baseStruct = ((GetApiBaseFn)Marshal.GetDelegateForFunctionPointer(bp, typeof(GetApiBaseFn)))();
                var getApi = (GetApiFn)Marshal.GetDelegateForFunctionPointer(Marshal.ReadIntPtr(baseStruct, 0), typeof(GetApiFn));
                nint api = getApi(ApiVersion);
                if (api == IntPtr.Zero) throw new Exception("ONNX Runtime: brak API " + ApiVersion);
                _api = api;
                _errMsg = Fn<ErrMsgFn>(iGetErrorMessage);
                _relStatus = Fn<ReleaseFn>(iReleaseStatus);
                // Log level 3 reports only errors.
                Check(Fn<CreateEnvFn>(iCreateEnv)(3 /*ERROR*/, "TravelGallery", out nint env));
                _env = env;
                Check(Fn<PtrFn>(iDisableTelemetry)(env));
                Check(Fn<MemInfoFn>(iCreateCpuMemoryInfo)(1 /*Arena*/, 0 /*Default*/, out nint mem));
                _mem = mem;
            }
        }

        public static nint CreateSession(string path)
        {
            Check(Fn<OutFn>(iCreateSessionOptions)(out nint opts));
            try
            {
                // Uses half of the logical cores, but at least one; e.g. 8 cores give 4 threads
                // and 1 core gives 1 thread.
                Check(Fn<PtrIntFn>(iSetIntraOpThreads)(opts, Math.Max(1, Environment.ProcessorCount / 2)));
                Check(Fn<PtrIntFn>(iSetGraphOptimization)(opts, 99 /*wszystkie*/));
                Check(Fn<CreateSessionFn>(iCreateSession)(_env, path, opts, out nint session));
                return session;
            }
            finally { Fn<ReleaseFn>(iReleaseSessionOptions)(opts); }
        }

        public static void ReleaseSession(nint s) { Fn<ReleaseFn>(iReleaseSession)(s); }

        // GCHandle musi żyć tak długo jak tensor (DLL trzyma wskaźnik do tej tablicy)
        public static nint Tensor(GCHandle pinned, long bytes, long[] shape, int type)
        {
            Check(Fn<CreateTensorFn>(iCreateTensorWithData)(_mem, pinned.AddrOfPinnedObject(),
                new UIntPtr((ulong)bytes), shape, new UIntPtr((ulong)shape.Length), type, out nint v));
            return v;
        }

        public static void ReleaseValue(nint v) { if (v != IntPtr.Zero) Fn<ReleaseFn>(iReleaseValue)(v); }

        public static void Run(nint session, string[] inNames, nint[] inputs, string outName, out nint output)
        {
            var inPtrs = new nint[inNames.Length];
            // The name strings are unmanaged ANSI copies, freed in the finally on every path.
            nint outNameP = Marshal.StringToHGlobalAnsi(outName);
            try
            {
                for (int i = 0; i < inPtrs.Length; i++) inPtrs[i] = Marshal.StringToHGlobalAnsi(inNames[i]);
                var outs = new nint[1];
                Check(Fn<RunFn>(iRun)(session, IntPtr.Zero, inPtrs, inputs, (nuint)inputs.Length, new[] { outNameP }, 1, outs));
                output = outs[0];
            }
            finally
            {
                foreach (nint p in inPtrs) if (p != IntPtr.Zero) Marshal.FreeHGlobal(p);
                Marshal.FreeHGlobal(outNameP);
            }
        }

        public static float[] Floats(nint value, out long[] dims)
        {
            Check(Fn<OutPtrFn>(iGetTensorTypeAndShape)(value, out nint info));
            try
            {
                Check(Fn<CountFn>(iGetDimensionsCount)(info, out nuint n));
                // The (uint) cast limits the rank, which is always small for real tensors.
                dims = new long[(uint)n];
                Check(Fn<DimsFn>(iGetDimensions)(info, dims, n));
            }
            finally { Fn<ReleaseFn>(iReleaseTypeAndShape)(info); }
            long count = 1;
            foreach (long d in dims) count *= d;
            Check(Fn<OutPtrFn>(iGetTensorMutableData)(value, out nint data));
            // Count is the product of the dimensions, e.g. [1,512] gives 512; the data is copied
            // out, so the result outlives the output tensor's release.
            var f = new float[count];
            Marshal.Copy(data, f, 0, (int)count);
            return f;
        }
    }
}
