namespace d
{
    /// <summary>The temperatures, in degrees Celsius, at which the camera is too hot to operate.</summary>
    internal sealed class ThermalLimits
    {
        internal readonly float ii1i1i1IIlll = 85f;

        internal float blc() => 50f;
    }

    /// <summary>The camera software and ROM versions that this build expects.</summary>
    internal static class AppInfo
    {
        internal static string RomVersion => "2.1.0";

        internal static string GetAppVersion() => "2.1.0";
    }
}
