namespace Finch.Api
{
    /// <summary>
    /// The settings of the logged-in Finch Rhino plug-in: the address of the Finch server, null when nobody is logged in.
    /// </summary>
    public class PluginConfig
    {
        public string ApiUrl { get; set; }
    }
}
