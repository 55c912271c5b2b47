/*
 * Extends IProcedure with a flag to skip weight stabilization and eleven get-only Parameters:
 * initial gas selection, flows, pressure, pressure rate, temperature, and the enabled state of
 * gases 2 to 4. Callers can read each Parameter but can't replace it through this interface.
 */
using CalroVex.MercuryCommonTestService.Model;

namespace CalroVex.ZenvoTor
{
    /// <summary>
    /// Gartanor TGA procedure interface: the initial setup section shown beside the segments.
    /// </summary>
    public interface IGartanorTGAProcedure : IProcedure
    {
        bool SkipWeightStabilization { get; set; }

        Parameter InitialGasSelection { get; }
        Parameter InitialGasFlow { get; }
        Parameter InitialPressureRate { get; }
        Parameter InitialPressure { get; }
        Parameter InitialTemperature { get; }
        Parameter InitialGas2Flow { get; }
        Parameter InitialGas3Flow { get; }
        Parameter InitialGas4Flow { get; }
        Parameter InitialGas2Enabled { get; }
        Parameter InitialGas3Enabled { get; }
        Parameter InitialGas4Enabled { get; }
    }
}
