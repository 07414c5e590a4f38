namespace Jaltavia.EditVoicepack.Client.Controls
{
    /// <summary>
    /// Shell stock icon ids (the SIID values of SHGetStockIconInfo).
    /// </summary>
    public enum StockIconIdentifier
    {
        Shield = 77,
    }
}
