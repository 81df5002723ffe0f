/*
 * Declares cdecl bindings into ObsariaRuntime.dll for a GPU viewer, plus two helpers that turn
 * native UTF-8 text into managed strings. ObsariaViewerGpu_Create yields an opaque handle, which
 * every other entry point takes as its first argument and ObsariaViewerGpu_Destroy receives at the
 * end. GetDiagnostic and GetStartError share ReadUtf8, which first asks the native side for the
 * text length with a null buffer and then copies into a pinned array. Rendered frames come back
 * through ObsariaViewerGpu_TryGetLatest, which copies pixels into a caller-owned buffer and
 * updates an epoch value the caller keeps between calls.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Obsaria;

/// <summary>
/// P/Invoke surface for the interactive ObsariaRuntime.dll GPU viewer.
/// </summary>
public static class ObsariaViewerGpuInterop
{
    /// <summary>
    /// Returns the opaque native handle that every other call in this class expects; the managed
    /// side never looks inside it.
    /// </summary>
    [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr ObsariaViewerGpu_Create();

    /// <summary>
    /// Takes the handle from ObsariaViewerGpu_Create; nothing here stops a caller from passing the
    /// handle again after this call.
    /// </summary>
    [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern void ObsariaViewerGpu_Destroy(IntPtr handle);

    /// <summary>
    /// The field is handed over as a raw pointer, so the caller owns that memory and decides how
    /// long it stays valid.
    /// </summary>
    [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ObsariaViewerGpu_SetField(IntPtr handle, IntPtr fieldPtr);

    [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern void ObsariaViewerGpu_SetMode(IntPtr handle, uint mode);

    [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern void ObsariaViewerGpu_SetOverhang(IntPtr handle, float dirX, float dirY, float dirZ, float angleDeg);

    [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern void ObsariaViewerGpu_SetThicknessRange(IntPtr handle, float min, float max);

    [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern void ObsariaViewerGpu_SetProjection(IntPtr handle, uint proj);

    [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern void ObsariaViewerGpu_SetBackground(IntPtr handle, float topR, float topG, float topB, float bottomR, float bottomG, float bottomB);

    [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern void ObsariaViewerGpu_SetTheme(IntPtr handle, uint theme);

    /// <summary>
    /// Switches such as show are passed as uint, not bool, so no bool marshalling is applied and
    /// the native side receives the integer exactly as given.
    /// </summary>
    [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern void ObsariaViewerGpu_SetGround(IntPtr handle, uint show, float gridCell);

    [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern void ObsariaViewerGpu_SetEffects(IntPtr handle, uint occlusion, uint smoothEdges);

    [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern void ObsariaViewerGpu_SetClipPlanes(IntPtr handle, float tx, float ty, float tz, uint invX, uint invY, uint invZ);

    /// <summary>
    /// The native side writes into outAxes, so the caller must supply memory it has allocated and
    /// that stays fixed during the call.
    /// </summary>
    [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern void ObsariaViewerGpu_GetViewAxes(IntPtr handle, IntPtr outAxes);

    [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern void ObsariaViewerGpu_SetStepFactor(IntPtr handle, float value);

    [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern void ObsariaViewerGpu_SetSize(IntPtr handle, uint width, uint height);

    [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern void ObsariaViewerGpu_Drag(IntPtr handle, int x, int y, uint mode);

    [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern void ObsariaViewerGpu_Zoom(IntPtr handle, float amount);

    [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern void ObsariaViewerGpu_ResetView(IntPtr handle);

    [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern void ObsariaViewerGpu_SetSceneBounds(IntPtr handle, float minX, float minY, float minZ, float maxX, float maxY, float maxZ);

    [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern void ObsariaViewerGpu_ClearSceneBounds(IntPtr handle);

    [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern void ObsariaViewerGpu_FrameAndLock(IntPtr handle, float minX, float minY, float minZ, float maxX, float maxY, float maxZ);

    [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern void ObsariaViewerGpu_SetCropBox(IntPtr handle, float minX, float minY, float minZ, float maxX, float maxY, float maxZ);

    [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern void ObsariaViewerGpu_ClearCropBox(IntPtr handle);

    /// <summary>
    /// Copies the latest completed frame into <paramref name="outBuf"/>.
    /// <paramref name="inOutLastEpoch"/> is in/out — pass back the prior value.
    /// </summary>
    [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ObsariaViewerGpu_TryGetLatest(IntPtr handle, IntPtr outBuf, uint outBufLen, ref uint outWidth, ref uint outHeight, ref ulong inOutLastEpoch);

    [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern float ObsariaViewerGpu_LastRenderTime(IntPtr handle);

    [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern uint ObsariaViewerGpu_GetDiagnostic(IntPtr handle, IntPtr outBuf, uint outBufLen);

    /// <summary>
    /// The ObsariaViewerGpuStart value is returned by value and marshalled as the function's
    /// return, so its managed layout must match the native one.
    /// </summary>
    [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern ObsariaViewerGpuStart ObsariaViewerGpu_GetStartState(IntPtr handle);

    [DllImport("ObsariaRuntime.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern uint ObsariaViewerGpu_GetStartError(IntPtr handle, IntPtr outBuf, uint outBufLen);

    /// <summary>
    /// Convenience: read the diagnostic string (UTF-8) into a managed string.
    /// </summary>
    public static string GetDiagnostic(IntPtr handle)
    {
        // The lambda captures handle so that ReadUtf8 can call the native function twice with
        // different buffers.
        return ReadUtf8((buf, len) => ObsariaViewerGpu_GetDiagnostic(handle, buf, len));
    }

    public static string GetStartError(IntPtr handle)
    {
        return ReadUtf8((buf, len) => ObsariaViewerGpu_GetStartError(handle, buf, len));
    }

    private static string ReadUtf8(Func<IntPtr, uint, uint> copy)
    {
        // The first call passes a null buffer of length 0 and uses only the returned count, which
        // is the number of bytes needed.
        uint needed = copy(IntPtr.Zero, 0);
        // A count of zero skips the allocation and the second native call.
        if (needed == 0) return string.Empty;
        // One byte more than the reported size leaves room for a terminator. For example, needed =
        // 5 gives a 6-byte array, and 6 is passed as the length.
        var bytes = new byte[(int)needed + 1];
        // Pinning keeps the GC from moving the array while native code writes through its address;
        // the finally block frees the pin even if the copy throws.
        var pin = GCHandle.Alloc(bytes, GCHandleType.Pinned);
        try
        {
            copy(pin.AddrOfPinnedObject(), (uint)bytes.Length);
        }
        finally { pin.Free(); }
        // Decoding stops at the first zero byte, so anything after the terminator is dropped. With
        // 5 text bytes and a NUL, nul is 5.
        int nul = Array.IndexOf(bytes, (byte)0);
        // If no zero byte was written, the whole array is decoded instead.
        if (nul < 0) nul = bytes.Length;
        return Encoding.UTF8.GetString(bytes, 0, nul);
    }
}
