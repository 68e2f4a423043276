namespace Zenvatix.SimplSharp.Sky
{
    /// <summary>
    /// The Sky Q box's remote key codes. Only Power is named here; SendCmd casts any other code through.
    /// </summary>
    internal enum SkyRemoteKey
    {
        Power = 0
    }
}
