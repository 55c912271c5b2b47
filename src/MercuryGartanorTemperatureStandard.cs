using System.Collections.Generic;
using CalroVex.InstrumentSupport;

namespace CalroVex.ZenvoTor
{
    /// <summary>
    /// Temperature standard of the Gartanor TGA: a K-cell standard measured at each user pressure.
    /// </summary>
    public class MercuryGartanorTemperatureStandard : MercuryTemperatureKCellStandard
    {
        /// <summary>
        /// Gets the pressures (bar) at which a Curie cycle is run.
        /// </summary>
        public List<float> UserPressures { get; } = new List<float>();
    }
}
