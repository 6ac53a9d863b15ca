namespace Frontend.Services.Entities
{
    /// <summary>
    /// Flags of SHGetStockIconInfo.
    /// </summary>
    [System.Flags]
    public enum SHGSI : uint
    {
        SHGSI_SMALLICON = 0x1,
        SHGSI_ICON = 0x100
    }
}
