namespace ZalroTra.GuiTest.Model.Product
{
    /// <summary>
    /// Architecture of a manifest's file set. Unknown, also named None, is what an unreadable or
    /// missing value parses to.
    /// </summary>
    public enum ProductArchitecture
    {
        Unknown,
        None = Unknown,
        X86,
        X64
    }

    /// <summary>
    /// Raised while a file is checked, downloaded or unpacked: the position in the file, its size,
    /// the position over the whole job; setting cancel stops the file.
    /// </summary>
    public delegate void ProgressInfo(ProductFileBase sender, long curpos, long totalsize, long totalcurpos, ref bool cancel);
}
