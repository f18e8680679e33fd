/*
 * Captures the desktop with DXGI desktop duplication on a hardware Direct3D 11 device and shares
 * each frame with a consumer process whose PID is given on the command line. Each acquired frame
 * is copied on the GPU into a BGRA texture created with an NT shared handle, and that handle is
 * duplicated into the consumer. Each frame is announced as one JSON line on stdout. A background
 * thread feeds stdin lines into a queue; the main loop treats each numeric line as a returned
 * frame id and recycles that texture. At most two frames are lent at once, and handing frames out
 * is paced to about 60 per second. COM methods are called through raw vtable slots.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

internal static class DxgiTextureProducer
{
    private static readonly Guid IID_IDXGIDevice = new Guid("54ec77fa-1377-44e6-8c32-88fd5f44c84c");
    private static readonly Guid IID_IDXGIOutput1 = new Guid("00cddea8-939b-4b83-a340-a685226666cc");
    private const int S_OK = 0;
    private const int DXGI_ERROR_NOT_FOUND = unchecked((int)0x887A0002);
    private const int DXGI_ERROR_WAIT_TIMEOUT = unchecked((int)0x887A0027);
    private const int D3D_DRIVER_TYPE_HARDWARE = 1;
    private const uint D3D11_CREATE_DEVICE_BGRA_SUPPORT = 0x20;
    private const uint D3D11_SDK_VERSION = 7;
    /// <summary>
    /// Set by the stdin thread on "stop" or end of input and polled by the capture loop; volatile
    /// so the loop sees the write.
    /// </summary>
    private static volatile bool stopping;
    /// <summary>
    /// Filled only by the stdin thread and drained only by the capture loop, which is the only code
    /// that touches the lease collections.
    /// </summary>
    private static readonly ConcurrentQueue<string> commands = new ConcurrentQueue<string>();
    /// <summary>
    /// Desktop point set from the optional second and third arguments; while selectPoint is true,
    /// only an output whose desktop rectangle contains it is duplicated.
    /// </summary>
    private static int targetX, targetY;
    private static bool selectPoint;

    /// <summary>
    /// One shared texture and its handles. Local is the NT handle in this process and Remote is its
    /// duplicate, valid only inside the consumer process. Width, Height and Format record the
    /// texture's size for the reuse check.
    /// </summary>
    private sealed class Lease { public IntPtr Texture, Local, Remote; public uint Width, Height, Format; }

    /// <summary>
    /// Each delegate matches one native COM method, with the interface pointer passed explicitly as
    /// self.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int AcquireNextFrameFn(IntPtr self, uint timeoutMs, out FrameInfo info, out IntPtr resource);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void CopyResourceFn(IntPtr self, IntPtr dst, IntPtr src);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int CreateQueryFn(IntPtr self, ref QueryDesc desc, out IntPtr query);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int CreateSharedHandleFn(IntPtr self, IntPtr attrs, uint access, IntPtr name, out IntPtr handle);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int CreateTextureFn(IntPtr self, ref TextureDesc desc, IntPtr data, out IntPtr texture);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int DuplicateOutputFn(IntPtr self, IntPtr device, out IntPtr duplication);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void EndFn(IntPtr self, IntPtr query);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int EnumOutputsFn(IntPtr self, uint index, out IntPtr output);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void FlushFn(IntPtr self);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int GetAdapterFn(IntPtr self, out IntPtr adapter);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int GetDataFn(IntPtr self, IntPtr query, out int done, uint size, uint flags);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int GetOutputDescFn(IntPtr self, out OutputDesc desc);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void GetTextureDescFn(IntPtr self, out TextureDesc desc);

    /// <summary>
    /// Sequential structs that mirror the native layouts filled in by the calls above, so field
    /// order and types must not change.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct Point { public int X, Y; }
    [StructLayout(LayoutKind.Sequential)] private struct PointerPosition { public Point Position; public int Visible; }
    [StructLayout(LayoutKind.Sequential)] private struct FrameInfo
    {
        public long LastPresentTime, LastMouseUpdateTime;
        public uint AccumulatedFrames;
        public int RectsCoalesced, ProtectedContentMaskedOut;
        public PointerPosition PointerPosition;
        public uint TotalMetadataBufferSize, PointerShapeBufferSize;
    }
    [StructLayout(LayoutKind.Sequential)] private struct QueryDesc { public uint Query, MiscFlags; }
    [StructLayout(LayoutKind.Sequential)] private struct Rect { public int Left, Top, Right, Bottom; }
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int ReleaseFrameFn(IntPtr self);
    [StructLayout(LayoutKind.Sequential)] private struct TextureDesc
    {
        public uint Width, Height, MipLevels, ArraySize, Format, SampleCount, SampleQuality;
        public uint Usage, BindFlags, CPUAccessFlags, MiscFlags;
    }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] private struct OutputDesc
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        public Rect DesktopCoordinates;
        public int AttachedToDesktop, Rotation;
        public IntPtr Monitor;
    }

    [DllImport("d3d11.dll", ExactSpelling = true)]
    private static extern int D3D11CreateDevice(IntPtr adapter, int driverType, IntPtr software, uint flags, [In] int[] featureLevels, uint featureLevelsCount, uint sdkVersion, out IntPtr device, out int featureLevel, out IntPtr context);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
    [DllImport("kernel32.dll")]
    private static extern IntPtr GetCurrentProcess();
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DuplicateHandle(IntPtr sourceProcess, IntPtr source, IntPtr targetProcess, out IntPtr target, uint access, bool inherit, uint options);
    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);

    /// <summary>
    /// The first pointer-sized field of a COM object points to its vtable, and slot indexes
    /// pointer-sized entries in it. For example, slot 7 on a 64-bit process is read at byte offset
    /// 56. The delegate is only valid while comObject stays alive.
    /// </summary>
    private static Delegate VTableMethod(IntPtr comObject, int slot, Type delegateType)
    {
        IntPtr vtable = Marshal.ReadIntPtr(comObject), method = Marshal.ReadIntPtr(vtable, slot * IntPtr.Size);
        return Marshal.GetDelegateForFunctionPointer(method, delegateType);
    }

    private static int HResult(IntPtr hresult) => Marshal.GetHRForException(Marshal.GetExceptionForHR(Marshal.ReadInt32(hresult)));

    /// <summary>
    /// Walks device, DXGI device, adapter and then each output in turn, returning the first
    /// duplication that succeeds. Every intermediate interface is released in a finally, including
    /// on the return path; only the returned duplication keeps its reference, and the caller owns
    /// it.
    /// </summary>
    private static IntPtr CreateDuplication(IntPtr device)
    {
        IntPtr dxgiDevice = IntPtr.Zero, adapter = IntPtr.Zero;
        Guid iid = IID_IDXGIDevice;
        Marshal.ThrowExceptionForHR(Marshal.QueryInterface(device, ref iid, out dxgiDevice));
        try
        {
            var getAdapter = (GetAdapterFn)VTableMethod(dxgiDevice, 7, typeof(GetAdapterFn));
            Marshal.ThrowExceptionForHR(getAdapter(dxgiDevice, out adapter));
            try
            {
                var enumOutputs = (EnumOutputsFn)VTableMethod(adapter, 7, typeof(EnumOutputsFn));
                for (uint output = 0; ; output++)
                {
                    IntPtr current = IntPtr.Zero, output1 = IntPtr.Zero, duplication = IntPtr.Zero;
                    int hr = enumOutputs(adapter, output, out current);
                    // Output enumeration ends with DXGI_ERROR_NOT_FOUND; any other failure throws.
                    if (hr == DXGI_ERROR_NOT_FOUND) break;
                    Marshal.ThrowExceptionForHR(hr);
                    try
                    {
                        var getDesc = (GetOutputDescFn)VTableMethod(current, 7, typeof(GetOutputDescFn));
                        OutputDesc desc;
                        Marshal.ThrowExceptionForHR(getDesc(current, out desc));
                        Console.Error.WriteLine("DXGI saída {0}: conectada={1}", output, desc.AttachedToDesktop);
                        // && binds tighter than ||, so detached outputs are always skipped, and
                        // point bounds apply only with selectPoint. Right and Bottom are
                        // exclusive: for Left 1920 and Right 3840, x 1920 is inside and x 3840 is
                        // not.
                        if (desc.AttachedToDesktop == 0 || selectPoint && (targetX < desc.DesktopCoordinates.Left || targetX >= desc.DesktopCoordinates.Right || targetY < desc.DesktopCoordinates.Top || targetY >= desc.DesktopCoordinates.Bottom)) continue;
                        iid = IID_IDXGIOutput1;
                        hr = Marshal.QueryInterface(current, ref iid, out output1);
                        // An output without the IDXGIOutput1 interface is skipped rather than
                        // treated as an error.
                        if (hr < 0) continue;
                        try
                        {
                            var duplicateOutput = (DuplicateOutputFn)VTableMethod(output1, 22, typeof(DuplicateOutputFn));
                            hr = duplicateOutput(output1, device, out duplication);
                            if (hr >= 0) return duplication;
                            Console.Error.WriteLine("DuplicateOutput saída {0}: 0x{1:X8}", output, hr);
                            // A failed DuplicateOutput that still set a pointer is released so it
                            // does not leak before the next output is tried.
                            if (duplication != IntPtr.Zero) Marshal.Release(duplication);
                        }
                        finally { Marshal.Release(output1); }
                    }
                    finally { Marshal.Release(current); }
                }
            }
            finally { Marshal.Release(adapter); }
        }
        finally { Marshal.Release(dxgiDevice); }
        throw new InvalidOperationException("DXGI não conseguiu duplicar uma saída de vídeo ativa.");
    }

    /// <summary>
    /// Options 0x3 means close-source plus same-access, so the copy in the consumer process is
    /// closed and the duplicate returned here is then closed too. This requires the
    /// duplicate-handle right that Main opens target with. Fields are not cleared, so a closed
    /// lease must not be reused.
    /// </summary>
    private static void CloseLease(Lease lease, IntPtr target)
    {
        IntPtr duplicated;
        if (lease.Remote != IntPtr.Zero && DuplicateHandle(target, lease.Remote, GetCurrentProcess(), out duplicated, 0, false, 0x3)) CloseHandle(duplicated);
        if (lease.Local != IntPtr.Zero) CloseHandle(lease.Local);
        if (lease.Texture != IntPtr.Zero) Marshal.Release(lease.Texture);
    }

    /// <summary>
    /// Takes either "pid" or "pid x y". Returns 0 after a normal stop and 1 after any exception,
    /// which is written to stderr.
    /// </summary>
    private static int Main(string[] args)
    {
        IntPtr device = IntPtr.Zero, context = IntPtr.Zero, duplication = IntPtr.Zero, target = IntPtr.Zero, query = IntPtr.Zero;
        var lent = new Dictionary<int, Lease>();
        var free = new Queue<Lease>();
        try
        {
            // With no arguments, the length test short-circuits before args[0] is read.
            if (args.Length != 1 && args.Length != 3 || !int.TryParse(args[0], out int consumerPid)) throw new ArgumentException("Expected consumer PID");
            // A non-numeric coordinate throws here and ends up as exit code 1.
            if (args.Length == 3) { targetX = int.Parse(args[1]); targetY = int.Parse(args[2]); selectPoint = true; }
            // 0x0040 is PROCESS_DUP_HANDLE, the only right needed to place handles into the
            // consumer and to close them there.
            target = OpenProcess(0x0040, false, consumerPid);
            if (target == IntPtr.Zero) throw new Win32Exception();
            // 0xb000 is Direct3D feature level 11_0, the only level requested.
            var levels = new[] {0xb000};
            Marshal.ThrowExceptionForHR(D3D11CreateDevice(IntPtr.Zero, D3D_DRIVER_TYPE_HARDWARE, IntPtr.Zero, D3D11_CREATE_DEVICE_BGRA_SUPPORT, levels, 1, D3D11_SDK_VERSION, out device, out int _, out context));
            // When the point selects an output, that output's adapter must be the one
            // D3D11CreateDevice picked, since DuplicateOutput is called with this device.
            duplication = CreateDuplication(device);
            // Vtable delegates are looked up once, because device, context and duplication all
            // live until Main's finally.
            var acquire = (AcquireNextFrameFn)VTableMethod(duplication, 8, typeof(AcquireNextFrameFn));
            var release = (ReleaseFrameFn)VTableMethod(duplication, 14, typeof(ReleaseFrameFn));
            var createTexture = (CreateTextureFn)VTableMethod(device, 5, typeof(CreateTextureFn));
            var copyResource = (CopyResourceFn)VTableMethod(context, 47, typeof(CopyResourceFn));
            var createQuery = (CreateQueryFn)VTableMethod(device, 24, typeof(CreateQueryFn));
            var queryEnd = (EndFn)VTableMethod(context, 28, typeof(EndFn));
            var queryData = (GetDataFn)VTableMethod(context, 29, typeof(GetDataFn));
            var flush = (FlushFn)VTableMethod(context, 111, typeof(FlushFn));
            // A zeroed description requests an event query, reused for every frame to wait for the
            // copy.
            var queryDesc = new QueryDesc();
            Marshal.ThrowExceptionForHR(createQuery(device, ref queryDesc, out query));

            // Control-plane failures must never disturb the media pipeline: stdin is
            // only a queue feeder and lease releases are executed on this thread.
            var commandReader = new Thread(() =>
            {
                string command;
                while ((command = Console.ReadLine()) != null)
                {
                    if (command == "stop") { stopping = true; break; }
                    commands.Enqueue(command);
                }
                stopping = true;
            }) { IsBackground = true };
            commandReader.Start();

            // Shared time base for the microsecond timestamps and for nextFrame, which is in
            // milliseconds.
            var started = Stopwatch.StartNew();
            int frameId = 0;
            double nextFrame = 0;
            while (!stopping)
            {
                string command;
                // Releases that are non-numeric, unknown or repeated fail the lookup and are
                // ignored. A returned lease keeps its texture and handles for reuse.
                while (commands.TryDequeue(out command))
                {
                    int id;
                    Lease retired;
                    if (int.TryParse(command, out id) && lent.TryGetValue(id, out retired))
                    {
                        lent.Remove(id);
                        free.Enqueue(retired);
                    }
                }
                // At most two frames are lent to the consumer at a time.
                if (lent.Count >= 2 || started.Elapsed.TotalMilliseconds < nextFrame)
                {
                    // More DXGI frames cannot be used when the bounded stream is
                    // full or the selected source cadence is ahead.
                    Thread.Sleep(1);
                    continue;
                }
                FrameInfo info;
                IntPtr desktopImage;
                // Waits up to 50 ms for a new frame. A timeout continues before the try, so
                // ReleaseFrame is correctly skipped for a frame that was never acquired.
                int hr = acquire(duplication, 50, out info, out desktopImage);
                if (hr == DXGI_ERROR_WAIT_TIMEOUT) continue;
                Marshal.ThrowExceptionForHR(hr);
                // Reuses a returned lease when one exists, so its texture and shared handle need
                // not be recreated.
                Lease lease = free.Count > 0 ? free.Dequeue() : new Lease();
                bool transferred = false;
                try
                {
                    // LastPresentTime can be zero for pointer-only/stale metadata.
                    if (info.LastPresentTime == 0) { free.Enqueue(lease); transferred = true; continue; }
                    IntPtr source = IntPtr.Zero;
                    Guid d3d11Texture2D = new Guid("6f15aaf2-d208-4e89-9ab4-489535d34f9c");
                    // The duplicated surface is viewed as a Direct3D 11 2D texture so its
                    // description can be copied and it can be a copy source.
                    Marshal.ThrowExceptionForHR(Marshal.QueryInterface(desktopImage, ref d3d11Texture2D, out source));
                    TextureDesc desc;
                    try
                    {
                        var getTextureDesc = (GetTextureDescFn)VTableMethod(source, 10, typeof(GetTextureDescFn));
                        getTextureDesc(source, out desc);
                        desc.Usage = 0; // D3D11_USAGE_DEFAULT
                        desc.BindFlags = 0x28; // shader resource + render target
                        desc.CPUAccessFlags = 0;
                        desc.MiscFlags = 0x802; // shared + NT handle
                        desc.MipLevels = 1;
                        desc.ArraySize = 1;
                        // Format 87 is B8G8R8A8_UNORM; any other desktop format stops capture with
                        // an exception.
                        if (desc.Format != 87) throw new NotSupportedException("Only BGRA desktop textures are supported");
                        // A size or format change, such as a resolution switch, destroys this
                        // lease, including its handle in the consumer, and starts a fresh one.
                        // Other free leases are checked the same way when dequeued.
                        if (lease.Texture != IntPtr.Zero && (lease.Width != desc.Width || lease.Height != desc.Height || lease.Format != desc.Format))
                        {
                            CloseLease(lease, target);
                            lease = new Lease();
                        }
                        if (lease.Texture == IntPtr.Zero)
                        {
                            Marshal.ThrowExceptionForHR(createTexture(device, ref desc, IntPtr.Zero, out lease.Texture));
                            lease.Width = desc.Width; lease.Height = desc.Height; lease.Format = desc.Format;
                        }
                        // CopyResource only queues GPU work, which is why the query wait below is
                        // needed.
                        copyResource(context, lease.Texture, source);
                    }
                    finally { Marshal.Release(source); }
                    // The event query prevents releasing DXGI's desktop surface
                    // before the GPU copy has finished.
                    queryEnd(context, query);
                    // Flush submits the queued copy and query end; without it the query could stay
                    // pending until the timeout.
                    flush(context);
                    int copied = 0;
                    var wait = Stopwatch.StartNew();
                    // GetData returns S_FALSE (1) while the copy is pending. Throwing on that
                    // value does nothing, so only negative codes leave the loop by exception, and
                    // after 2 seconds it times out.
                    while ((hr = queryData(context, query, out copied, 4, 0)) == 1 || copied == 0)
                    {
                        Marshal.ThrowExceptionForHR(hr);
                        if (wait.ElapsedMilliseconds > 2000) throw new TimeoutException("GPU copy timeout");
                        Thread.Sleep(0);
                    }
                    Marshal.ThrowExceptionForHR(hr);
                    // The shared handle and its consumer-side duplicate are made only once per
                    // texture and stay valid while the lease is recycled.
                    if (lease.Local == IntPtr.Zero)
                    {
                        Guid dxgiResource = new Guid("30961379-4609-4a41-998e-54fe567ee0c1");
                        IntPtr resource;
                        Marshal.ThrowExceptionForHR(Marshal.QueryInterface(lease.Texture, ref dxgiResource, out resource));
                        try
                        {
                            var shared = (CreateSharedHandleFn)VTableMethod(resource, 13, typeof(CreateSharedHandleFn));
                            // 0x80000001 requests read and write access for the shared NT handle.
                            Marshal.ThrowExceptionForHR(shared(resource, IntPtr.Zero, 0x80000001, IntPtr.Zero, out lease.Local));
                        }
                        finally { Marshal.Release(resource); }
                        if (!DuplicateHandle(GetCurrentProcess(), lease.Local, target, out lease.Remote, 0, false, 0x2)) throw new Win32Exception();
                    }
                    // Ids start at 1 and only grow when a frame is really lent, so a dropped frame
                    // uses no id.
                    frameId++;
                    lent.Add(frameId, lease);
                    transferred = true;
                    // The handle is printed as the decimal value of the consumer-side handle. The
                    // timestamp is in microseconds: at a 10,000,000 Hz frequency, 25,000,000 ticks
                    // gives 2,500,000.
                    Console.WriteLine("{{\"id\":{0},\"handle\":\"{1}\",\"width\":{2},\"height\":{3},\"timestamp\":{4}}}",
                        frameId, lease.Remote.ToInt64(), desc.Width, desc.Height, started.ElapsedTicks * 1000000L / Stopwatch.Frequency);
                    // Consumers may release a two-frame queue together. Cap catch-up
                    // bursts to the 60 FPS cadence.
                    nextFrame = Math.Max(nextFrame + 1000.0 / 60, started.Elapsed.TotalMilliseconds);
                }
                finally
                {
                    // Releases this loop's reference to the desktop surface; the copy has already
                    // finished by this point.
                    if (desktopImage != IntPtr.Zero) Marshal.Release(desktopImage);
                    // A lease that was never handed to the consumer, for example because the copy
                    // threw, is destroyed rather than queued again, before ReleaseFrame can throw.
                    if (!transferred) CloseLease(lease, target);
                    // ReleaseFrame must follow every successful acquire before the next one, so it
                    // sits in the finally and also runs on continue and exceptions.
                    Marshal.ThrowExceptionForHR(release(duplication));
                }
            }
            return 0;
        }
        catch (Exception error)
        {
            Console.Error.WriteLine("Native capture: " + error.ToString());
            return 1;
        }
        finally
        {
            // Local and remote handles have their own references; closing both is
            // deliberate.
            foreach (Lease lease in lent.Values) CloseLease(lease, target);
            // Lent and free leases are both closed, so none of their handles stay open in the
            // consumer process after exit.
            foreach (Lease lease in free) CloseLease(lease, target);
            // Handles are released after the leases, and target is closed last, because CloseLease
            // needs it to close the consumer-side handles.
            if (query != IntPtr.Zero) Marshal.Release(query);
            if (duplication != IntPtr.Zero) Marshal.Release(duplication);
            if (context != IntPtr.Zero) Marshal.Release(context);
            if (device != IntPtr.Zero) Marshal.Release(device);
            if (target != IntPtr.Zero) CloseHandle(target);
        }
    }
}
