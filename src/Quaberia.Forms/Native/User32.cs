using System.Runtime.InteropServices;

namespace Quaberia.Forms.Native;

/// <summary>P/Invoke for user32.dll, with the plain equivalent off Windows.</summary>
internal static class User32
{
    public const int EM_SETCUEBANNER = 0x1501;
    public const uint SPI_GETCOMBOBOXANIMATION = 0x1004;
    public const uint SPI_SETCOMBOBOXANIMATION = 0x1005;
    private const uint SPI_GETCLIENTAREAANIMATION = 0x1042;

    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public int Left, Top, Right, Bottom;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct PAINTSTRUCT
    {
        public IntPtr hdc;
        public bool fErase;
        public RECT rcPaint;
        public bool fRestore;
        public bool fIncUpdate;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] rgbReserved;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct COMBOBOXINFO
    {
        public int cbSize;
        public RECT rcItem;
        public RECT rcButton;
        public int stateButton;
        public IntPtr hwndCombo;
        public IntPtr hwndItem;
        public IntPtr hwndList;
    }

    /// <summary>
    /// Off Windows there is no paint DC: zero, and the controls leave WM_PAINT to the toolkit's own
    /// paint pass (see QuaberiaComboBox and QuaberiaListBox).
    /// </summary>
    public static IntPtr BeginPaint(IntPtr hWnd, ref PAINTSTRUCT ps) =>
        Platform.IsWindows ? NativeBeginPaint(hWnd, ref ps) : IntPtr.Zero;

    public static bool EndPaint(IntPtr hWnd, ref PAINTSTRUCT ps) =>
        Platform.IsWindows && NativeEndPaint(hWnd, ref ps);

    /// <summary>Off Windows there is no combo box info to read: false, as when the call fails.</summary>
    public static bool GetComboBoxInfo(IntPtr hWnd, ref COMBOBOXINFO info) =>
        Platform.IsWindows && NativeGetComboBoxInfo(hWnd, ref info);

    /// <summary>Off Windows no system parameter is read or written: false, as when the call fails.</summary>
    public static bool SystemParametersInfo(uint action, uint param, ref bool value, uint winIni) =>
        Platform.IsWindows && NativeSystemParametersInfo(action, param, ref value, winIni);

    public static bool SystemParametersInfo(uint action, uint param, IntPtr value, uint winIni) =>
        Platform.IsWindows && NativeSystemParametersInfo(action, param, value, winIni);

    /// <summary>Off Windows a native edit message has no receiver; nothing is sent.</summary>
    public static IntPtr SendMessage(IntPtr hWnd, int msg, int wParam, string lParam) =>
        Platform.IsWindows ? NativeSendMessage(hWnd, msg, (IntPtr)wParam, lParam) : IntPtr.Zero;

    public static IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam) =>
        Platform.IsWindows ? NativeSendMessage(hWnd, msg, wParam, lParam) : IntPtr.Zero;

    /// <summary>The "Show animations in Windows" setting; off Windows animations stay on.</summary>
    public static bool ClientAreaAnimationsEnabled()
    {
        bool enabled = true;
        return !Platform.IsWindows
            || !NativeSystemParametersInfo(SPI_GETCLIENTAREAANIMATION, 0, ref enabled, 0)
            || enabled;
    }

    [DllImport("user32.dll", EntryPoint = "BeginPaint")]
    private static extern IntPtr NativeBeginPaint(IntPtr hWnd, ref PAINTSTRUCT ps);

    [DllImport("user32.dll", EntryPoint = "EndPaint")]
    private static extern bool NativeEndPaint(IntPtr hWnd, ref PAINTSTRUCT ps);

    [DllImport("user32.dll", EntryPoint = "GetComboBoxInfo")]
    private static extern bool NativeGetComboBoxInfo(IntPtr hWnd, ref COMBOBOXINFO info);

    [DllImport("user32.dll", EntryPoint = "SystemParametersInfoW")]
    private static extern bool NativeSystemParametersInfo(uint action, uint param, ref bool value, uint winIni);

    [DllImport("user32.dll", EntryPoint = "SystemParametersInfoW")]
    private static extern bool NativeSystemParametersInfo(uint action, uint param, IntPtr value, uint winIni);

    [DllImport("user32.dll", EntryPoint = "SendMessageW", CharSet = CharSet.Unicode)]
    private static extern IntPtr NativeSendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

    [DllImport("user32.dll", EntryPoint = "SendMessageW")]
    private static extern IntPtr NativeSendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
}
