using System.Runtime.InteropServices;

namespace ZalvoDor.Native;

/// Windows Runtime calls over raw COM pointers: activation factories, IClosable and async operations.
internal static class WinRt
{
    private static readonly Guid IID_IClosable = new("30D5A829-7FA4-4026-83BB-D75BAE4EA99E");
    private static readonly Guid IID_IAsyncInfo = new("00000036-0000-0000-C000-000000000046");

    // IInspectable takes slots 0-5 of every WinRT vtable.
    private const int Slot_Close = 6;             // IClosable.Close
    private const int Slot_AsyncStatus = 7;       // IAsyncInfo.get_Status
    private const int Slot_AsyncErrorCode = 8;    // IAsyncInfo.get_ErrorCode
    private const int Slot_AsyncCancel = 9;       // IAsyncInfo.Cancel
    private const int Slot_GetResults = 8;        // IAsyncOperation<T>.GetResults

    private const int AsyncStarted = 0, AsyncCompleted = 1, AsyncCanceled = 2;

    [DllImport("combase.dll", ExactSpelling = true)]
    private static extern int RoGetActivationFactory(nint activatableClassId, in Guid iid, out nint factory);

    [DllImport("combase.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    internal static extern int WindowsCreateString(string source, int length, out nint hstring);

    [DllImport("combase.dll", ExactSpelling = true)]
    internal static extern int WindowsDeleteString(nint hstring);

    /// Releases a COM reference if there is one and clears it.
    internal static void Release(ref nint com)
    {
        nint held = Interlocked.Exchange(ref com, 0);
        if (held != 0) Marshal.Release(held);
    }

    /// Closes a WinRT object through IClosable (when it has one), then releases and clears the reference.
    internal static unsafe void Close(ref nint com)
    {
        nint held = Interlocked.Exchange(ref com, 0);
        if (held == 0) return;
        try
        {
            if (Marshal.QueryInterface(held, in IID_IClosable, out nint closable) >= 0)
            {
                try { ((delegate* unmanaged[Stdcall]<nint, int>)Slot(closable, Slot_Close))(closable); }
                finally { Marshal.Release(closable); }
            }
        }
        finally { Marshal.Release(held); }
    }

    /// The activation factory of a runtime class, queried for the given interface.
    internal static nint Factory(string runtimeClass, Guid iid)
    {
        Marshal.ThrowExceptionForHR(WindowsCreateString(runtimeClass, runtimeClass.Length, out nint name));
        try
        {
            Marshal.ThrowExceptionForHR(RoGetActivationFactory(name, in iid, out nint factory));
            return factory;
        }
        finally { WindowsDeleteString(name); }
    }

    /// Waits for an IAsyncOperation or IAsyncAction to leave the Started state. A failed operation throws its
    /// error, a cancelled one OperationCanceledException; past the timeout the operation is cancelled and
    /// TimeoutException is thrown.
    internal static async Task WaitAsync(nint operation, int timeoutSeconds)
    {
        Marshal.ThrowExceptionForHR(Marshal.QueryInterface(operation, in IID_IAsyncInfo, out nint info));
        try
        {
            var deadline = DateTime.UtcNow.AddSeconds(timeoutSeconds);
            int status;
            while ((status = Status(info)) == AsyncStarted)
            {
                if (DateTime.UtcNow >= deadline)
                {
                    Cancel(info);
                    throw new TimeoutException($"The Windows operation did not finish within {timeoutSeconds} s.");
                }
                await Task.Delay(10).ConfigureAwait(false);
            }
            if (status == AsyncCompleted) return;
            if (status == AsyncCanceled) throw new OperationCanceledException("The Windows operation was cancelled.");
            int error = ErrorCode(info);
            Marshal.ThrowExceptionForHR(error < 0 ? error : unchecked((int)0x80004005));
        }
        finally { Marshal.Release(info); }
    }

    /// The result of a completed IAsyncOperation: a new reference the caller releases.
    internal static unsafe nint GetResults(nint operation)
    {
        nint result;
        Marshal.ThrowExceptionForHR(((delegate* unmanaged[Stdcall]<nint, nint*, int>)Slot(operation, Slot_GetResults))(operation, &result));
        return result;
    }

    private static unsafe int Status(nint info)
    {
        int status;
        Marshal.ThrowExceptionForHR(((delegate* unmanaged[Stdcall]<nint, int*, int>)Slot(info, Slot_AsyncStatus))(info, &status));
        return status;
    }

    private static unsafe int ErrorCode(nint info)
    {
        int error;
        return ((delegate* unmanaged[Stdcall]<nint, int*, int>)Slot(info, Slot_AsyncErrorCode))(info, &error) < 0 ? 0 : error;
    }

    private static unsafe void Cancel(nint info) => ((delegate* unmanaged[Stdcall]<nint, int>)Slot(info, Slot_AsyncCancel))(info);

    /// The function pointer at a vtable slot of a COM interface pointer.
    internal static unsafe void* Slot(nint com, int index) => *(void**)(*(nint*)com + index * nint.Size);
}
