namespace ZalroTra.GuiTest.Model
{
    /// <summary>
    /// The product families the installer knows. Support holds the installer, the licence manager
    /// and the licence service; DesignFake is a product definition without resource files.
    /// </summary>
    public enum ProductGroup
    {
        GEO5,
        FINEC,
        TRUSS4,
        CNVGEO25,
        Support,
        DesignFake
    }

    /// <summary>
    /// Installer generation an edition belongs to; only Panthera editions use the old licence style.
    /// </summary>
    public enum EditionInstallerVersion
    {
        Brirazo,
        Panthera
    }
}
