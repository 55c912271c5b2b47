using CalroVex.MercuryCommonTestService;

namespace CalroVex.ZenvoTor
{
    /// <summary>
    /// Gartanor TGA MercuryTest interface.
    /// </summary>
    public interface IGartanorTGATest : ITest
    {
        /// <summary>
        /// Gets or sets IsCurrentViewBouyancy
        /// </summary>
        bool IsCurrentViewBuoyancy { get; set; }
    }
}
