namespace Quavilor.SecondScreen.Network.WiFi
{
    /// <summary>
    /// Result codes of the Native Wi-Fi API calls.
    /// </summary>
    internal enum WiFiError
    {
        /// <summary>
        /// ERROR_SUCCESS
        /// </summary>
        Success = 0
    }
}
