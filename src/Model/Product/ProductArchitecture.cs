namespace ZalroTra.GuiTest.Model.Product
{
    /// <summary>
    /// Architecture of a manifest's file set. Unknown is what an unreadable value parses to; None
    /// means no choice was stored.
    /// </summary>
    public enum ProductArchitecture
    {
        Unknown,
        None,
        X86,
        X64
    }

    /// <summary>
    /// Raised while a file is checked, downloaded or unpacked: the position in the file, its size,
    /// the position over the whole job; setting cancel stops the file.
    /// </summary>
    public delegate void ProgressInfo(ProductFileBase sender, long curpos, long totalsize, long totalcurpos, ref bool cancel);
}
