internal static class ApplicationConfiguration
{
    /// <summary>
    /// Call before any form is created so its controls get visual styles.
    /// </summary>
    public static void Initialize()
    {
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
        // net48 has no Application.SetHighDpiMode (and no HighDpiMode): the process stays DPI-unaware.
    }
}
