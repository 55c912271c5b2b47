namespace CalroVex.ZenvoTor
{
    /// <summary>
    /// Tells whether the connected instrument is a high-pressure TGA of the 7XX models.
    /// </summary>
    public interface IHPTGAModelChecker
    {
        bool IsHPTGA750();
    }
}
