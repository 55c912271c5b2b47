/*
 * Checks how ReAdjustProcedureLimits narrows gas-affected segments and initial gas fields to the
 * temperature, pressure and flow ranges of the gas records chosen through the cortex's line
 * dictionary, intersected with the instrument's own limits. Each case builds a Host, may change
 * standby lines, templates or initial gases, re-runs the adjustment, and compares ranges through
 * the two Limits helpers.
 */
using System.Linq;
using CalroVex.InstrumentSupport;
using CalroVex.MercuryCommonApplicationService;
using CalroVex.MercuryCommonTestService.Model;
using Xunit;

namespace CalroVex.ZenvoTor.Tests
{
    /// <summary>
    /// ReAdjustProcedureLimits: gas-affected segments and initial fields narrowed to the gas lines.
    /// </summary>
    public class GasLimitTests
    {
        // TempMax, TempMin, PressureMax, PressureMin, FlowMax, FlowMin.
        private static double[] Limits(ISegment segment)
        {
            // The cast throws for any segment that is not gas-affected, so only those indices are
            // read.
            GasAffectedSegment gasSegment = (GasAffectedSegment)segment;
            // The order is maximum before minimum for each quantity, unlike the Parameter overload
            // below.
            return new[] { gasSegment.TempMax, gasSegment.TempMin, gasSegment.PressureMax, gasSegment.PressureMin, gasSegment.FlowMax, gasSegment.FlowMin };
        }

        /// <summary>
        /// The order is minimum before maximum, so expected arrays for initial fields read low then
        /// high.
        /// </summary>
        private static double[] Limits(Parameter pressure, Parameter flow, Parameter temperature)
        {
            return new[] { pressure.MinValue, pressure.MaxValue, flow.MinValue, flow.MaxValue, temperature.MinValue, temperature.MaxValue };
        }

        [Fact]
        public void Gartanor3000_WeightTest_UsesTheStandbyLineUntilAGasLineSegment()
        {
            Host host = new Host();

            host.Current.ReAdjustProcedureLimits();

            // Standby line 2 (gas record 1), then the segment's own line 1 (gas record 0).
            Assert.Equal(new[] { 600, 20, 2e6, 1e5, 100, 20 }, Limits(host.Procedure.Segments[0]));
            Assert.Equal(new[] { 1000, 5, 7e6, 0, 200, 10 }, Limits(host.Procedure.Segments[3]));
            // The procedure's overall range runs from the instrument minimum of 5 up to record 0's
            // TempMax of 1000.
            Assert.Equal(new[] { 5.0, 1000.0 }, new[] { host.Procedure.MinValue, host.Procedure.MaxValue });

            // A standby line outside 1 to 3 keeps the instrument's limits.
            host.Cortex.StandbyConditions.GasLine = 4;
            host.Current.ReAdjustProcedureLimits();
            // FlowMin 0 and FlowMax 300 show that no gas record is applied here.
            Assert.Equal(new[] { 1100, 5, 7e6, 0, 300, 0 }, Limits(host.Procedure.Segments[0]));
        }

        [Fact]
        public void Gartanor3000_BuoyancyTemplate_UsesTheRoomLineForPreparation_AndTheInitialLineForTheRest()
        {
            Host host = new Host();
            host.AddCurieTemplate(MercuryProcedureType.GartanorManualBuoyancyTGAProcedureId);
            host.Current.TestType = MercuryProcedureType.GartanorManualBuoyancyTGAProcedureId;
            host.Procedure.PrepSegments.Add(new EquilibrateTPSegment750(host.Units, host.Instrument));
            host.Procedure.InitialGasSelection.DoubleValue = 2;

            host.Current.ReAdjustProcedureLimits();

            Assert.Equal(new[] { 800, 50, 5e6, 0, 150, 5 }, Limits(host.Procedure.PrepSegments[1]));
            // Initial selection 2 maps to record 1: pressure 1e5 to 2e6, flow 20 to 100,
            // temperature 20 to 600.
            Assert.Equal(new[] { 1e5, 2e6, 20, 100, 20, 600 }, Limits(host.Procedure.InitialPressure, host.Procedure.InitialGasFlow, host.Procedure.InitialTemperature));
            Assert.Equal(new[] { 600, 20, 2e6, 1e5, 100, 20 }, Limits(host.Procedure.Segments[0]));
        }

        [Fact]
        public void Gartanor7XX_IntersectsTheEnabledFlows_OfStandbyRoomAndInitialSetup()
        {
            Host host = new Host(InstrumentModels.Gartanor7XX);

            host.Current.ReAdjustProcedureLimits();

            // Standby flow 2 (gas record 1), then the segment's gas 4 (gas record 3).
            Assert.Equal(new[] { 600, 20, 2e6, 1e5, 100, 20 }, Limits(host.Procedure.Segments[0]));
            // These values are record 3 exactly, from the conditioning segment with Gas4Enabled.
            Assert.Equal(new[] { 900, 10, 6e6, 2e5, 120, 30 }, Limits(host.Procedure.Segments[3]));
            // The expected order matches the behaviours of records 1, 2 and 3.
            Assert.Equal(new[] { "Oxidizing", "Reducing", "Inert" }, ((GasLineSegment750)host.Procedure.Segments[1]).Gases.Select(gas => gas.ChemicalBehavior));

            host.AddCurieTemplate(MercuryProcedureType.GartanorAutomatedBuoyancyTGAProcedureId);
            host.Current.TestType = MercuryProcedureType.GartanorAutomatedBuoyancyTGAProcedureId;
            host.Procedure.PrepSegments.Add(new EquilibrateTPSegment750(host.Units, host.Instrument));
            host.Procedure.InitialGas2Enabled.Enabled = true;
            host.Procedure.InitialGas4Enabled.Enabled = true;

            host.Current.ReAdjustProcedureLimits();

            // Room flow 3 (gas record 2); initial gases 2 and 4 (gas records 1 and 3).
            Assert.Equal(new[] { 800, 50, 5e6, 0, 150, 5 }, Limits(host.Procedure.PrepSegments[1]));
            // Records 1 and 3 are intersected: TempMax min(600, 900) = 600, PressureMin max(1e5,
            // 2e5) = 2e5, FlowMin max(20, 30) = 30.
            Assert.Equal(new[] { 600, 20, 2e6, 2e5, 100, 30 }, Limits(host.Procedure.Segments[0]));
            // A single initial gas flow field keeps its own record's range, here record 3's flow
            // of 30 to 120.
            Assert.Equal(new[] { 30.0, 120.0 }, new[] { host.Procedure.InitialGas4Flow.MinValue, host.Procedure.InitialGas4Flow.MaxValue });
        }
    }
}
