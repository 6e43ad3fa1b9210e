using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using Color = System.Windows.Media.Color;

namespace SyreMex.App.Services;

/// <summary>Opens the Windows colour dialog (ChooseColor from comdlg32) over a WPF window.</summary>
public static class WindowsColorPickerService
{
    private const int CcRgbInit = 0x00000001;
    private const int CcFullOpen = 0x00000002;

    /// <summary>
    /// Returns false when the user cancels. The dialog has no alpha, so the chosen colour is
    /// always opaque.
    /// </summary>
    public static bool TryChooseColor(Window owner, Color initial, out Color selected)
    {
        selected = initial;
        // The dialog requires room for its 16 custom colours.
        var customColors = Marshal.AllocHGlobal(16 * sizeof(int));
        try
        {
            for (var index = 0; index < 16; index++)
                Marshal.WriteInt32(customColors, index * sizeof(int), 0x00FFFFFF);

            var options = new ChooseColorOptions
            {
                lStructSize = Marshal.SizeOf<ChooseColorOptions>(),
                hwndOwner = new WindowInteropHelper(owner).Handle,
                rgbResult = ToColorRef(initial),
                lpCustColors = customColors,
                Flags = CcRgbInit | CcFullOpen
            };
            if (!ChooseColor(ref options))
                return false;

            var value = options.rgbResult;
            selected = Color.FromRgb((byte)(value & 0xFF), (byte)((value >> 8) & 0xFF), (byte)((value >> 16) & 0xFF));
            return true;
        }
        finally
        {
            Marshal.FreeHGlobal(customColors);
        }
    }

    /// <summary>COLORREF is 0x00BBGGRR.</summary>
    private static int ToColorRef(Color color) => color.R | (color.G << 8) | (color.B << 16);

    [DllImport("comdlg32.dll", EntryPoint = "ChooseColorW", SetLastError = true)]
    private static extern bool ChooseColor(ref ChooseColorOptions options);

    [StructLayout(LayoutKind.Sequential)]
    private struct ChooseColorOptions
    {
        public int lStructSize;
        public IntPtr hwndOwner;
        public IntPtr hInstance;
        public int rgbResult;
        public IntPtr lpCustColors;
        public int Flags;
        public IntPtr lCustData;
        public IntPtr lpfnHook;
        public IntPtr lpTemplateName;
    }
}
