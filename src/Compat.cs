using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Obsaria
{
    /// <summary>
    /// Framework calls the plug-in makes that .NET Framework 4.8 lacks and the Polyfill package
    /// does not supply.
    /// </summary>
    internal static class Compat
    {
        extension(Math)
        {
            public static double Cbrt(double x) => x < 0 ? -Math.Pow(-x, 1.0 / 3.0) : Math.Pow(x, 1.0 / 3.0);
        }

        extension(nint)
        {
            public static nint Zero => 0;
        }

        extension(double)
        {
            public static bool IsFinite(double d) => !double.IsNaN(d) && !double.IsInfinity(d);
        }

        extension(Path)
        {
            /// <summary>
            /// True for a path fixed to a drive or share on Windows, or to the root elsewhere.
            /// </summary>
            public static bool IsPathFullyQualified(string path) =>
                Path.DirectorySeparatorChar == '/'
                    ? path.StartsWith("/")
                    : path.StartsWith(@"\\") || (path.Length >= 3 && path[1] == ':' && (path[2] == '\\' || path[2] == '/'));
        }

        extension(Marshal)
        {
            public static string PtrToStringUTF8(IntPtr ptr)
            {
                if (ptr == IntPtr.Zero) return null;
                int length = 0;
                while (Marshal.ReadByte(ptr, length) != 0) length++;
                var bytes = new byte[length];
                Marshal.Copy(ptr, bytes, 0, length);
                return Encoding.UTF8.GetString(bytes);
            }

            public static IntPtr StringToCoTaskMemUTF8(string s)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(s + "\0");
                IntPtr ptr = Marshal.AllocCoTaskMem(bytes.Length);
                Marshal.Copy(bytes, 0, ptr, bytes.Length);
                return ptr;
            }
        }
    }

    /// <summary>
    /// The single-precision maths the plug-in calls.
    /// </summary>
    internal static class MathF
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
    }
}
