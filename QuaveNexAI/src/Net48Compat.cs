using System.Runtime.CompilerServices;

namespace QuaveNex;

// What the app uses from WinForms on newer .NET that .NET Framework 4.8, and Mono's WinForms that
// runs it here, don't have.

/// <summary>The start-up the newer project templates generate.</summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

internal static class WinFormsCompat
{
    extension(TextBox textBox)
    {
        /// <summary>The grey hint an empty box shows on newer .NET; this framework shows none.</summary>
        public string PlaceholderText
        {
            get => "";
            set { }
        }
    }

    extension(FolderBrowserDialog dialog)
    {
        /// <summary>Newer .NET can put the description in the title bar; here it stays in the dialog.</summary>
        public bool UseDescriptionForTitle
        {
            get => false;
            set { }
        }
    }
}

/// <summary>
/// Mono's WinForms has no per-monitor DPI (Control.DeviceDpi, LogicalToDeviceUnits): there the
/// system's DPI stands in. The real members are only touched on .NET Framework, from methods of
/// their own, so Mono never has to resolve them.
/// </summary>
internal static class MonoDpi
{
    private static readonly bool OnMono = Type.GetType("Mono.Runtime") is not null;
    private static readonly Lazy<int> SystemDpi = new(() =>
    {
        using var desktop = Graphics.FromHwnd(IntPtr.Zero);
        return (int)desktop.DpiX;
    });

    public static int DeviceDpi(Control control) => OnMono ? SystemDpi.Value : FrameworkDeviceDpi(control);

    public static int LogicalToDeviceUnits(Control control, int value) =>
        OnMono ? (int)Math.Round(value * SystemDpi.Value / 96.0) : FrameworkLogicalToDeviceUnits(control, value);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static int FrameworkDeviceDpi(Control control) => control.DeviceDpi;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static int FrameworkLogicalToDeviceUnits(Control control, int value) => control.LogicalToDeviceUnits(value);
}
