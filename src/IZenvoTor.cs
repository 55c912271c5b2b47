using CalroVex.MercuryCommonTestService;

namespace CalroVex.ZenvoTor
{
    /// <summary>
    /// Gartanor TGA test service interface.
    /// </summary>
    public interface IZenvoTor : ITestService
    {
    }
}
