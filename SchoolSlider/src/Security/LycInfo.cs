namespace Security
{
    /// <summary>
    /// The content of info.lyc: the ids of this computer and database, and the activation key the
    /// vendor issued for them.
    /// </summary>
    public class LycInfo
    {
        public string pcUID { get; set; }
        public string dbUID { get; set; }
        public string key { get; set; }
    }
}
