namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// Category types of a <see cref="SOLNOTECSwitchDevice"/>.
    /// </summary>
    public enum SOLNOTECSwitchCat
    {
    }
}
