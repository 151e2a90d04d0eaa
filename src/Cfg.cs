/// <summary>
/// Launcher constants: the web base address, the display and folder names, its own version number
/// for update checks, a size threshold, a port and an executable name.
/// </summary>
internal static class Cfg
{
    public const string Base     = "https://launcher.example/";
    public const string Name     = "ZalroTec";
    public const string Folder   = "ZalroTec";          // %LocalAppData%\ZalroTec
    public const long   Version  = 1795373727L;
    public const long   SmallFile = 2L * 1024 * 1024;
    public const int    GamePort = 7171;
    public const string ExeName  = "LansaNor.exe";
}
