namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// Representation of the boundaries of a value, such as a level, intensity or position.
    /// </summary>
    public class SOLNOTECScale
    {
    }
}
