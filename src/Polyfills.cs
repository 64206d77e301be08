namespace FennoRio.TcpTweaker;

/// <summary>
/// Members that .NET Framework 4.8 lacks and the Polyfill package does not supply, as C# 14
/// extension members so the callers stay as written.
/// </summary>
internal static class FrameworkExtensions
{
    extension(Task task)
    {
        public bool IsCompletedSuccessfully => task.Status == TaskStatus.RanToCompletion;
    }

    extension(nint)
    {
        public static nint Add(nint pointer, int offset) => IntPtr.Add(pointer, offset);
    }
}
