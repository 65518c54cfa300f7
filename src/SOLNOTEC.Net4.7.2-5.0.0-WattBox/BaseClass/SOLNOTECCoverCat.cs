namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// Category types of a <see cref="SOLNOTECCoverDevice"/>.
    /// </summary>
    public enum SOLNOTECCoverCat
    {
    }
}
