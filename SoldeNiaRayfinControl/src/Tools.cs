/*
 * Add and Delete hold the full control commands for white balance presets, and Port is the
 * camera's ADB port, which PortOpeningText announces while it is being opened.
 */
namespace SoldeNiaRayfinControl
{
    /// <summary>The texts and values that the view models share.</summary>
    public static class Tools
    {
        public const string Unknown = "Unknown";
        public const string Update = "Update";
        public const string WhiteBalancePreset = "WhiteBalancePreset";
        public const string Add = "AddWhiteBalancePreset";
        public const string Delete = "DeleteWhiteBalancePreset";
        public const int Port = 5555;
        public const string PortOpeningText = "Opening the camera's ADB port...";
    }
}
