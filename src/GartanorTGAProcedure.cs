/*
 * Holds a Gartanor TGA procedure: the main Segments kept by the Procedure base, a separate list of
 * preparation segments, and eleven initial-setup Parameters. The constructor seeds the preparation
 * list with one Goto segment. ClearPrepSegments empties that list, and AllSegments builds a new
 * collection with the preparation segments first and the main segments after them. Clone clones
 * the base first and then gives the copy its own preparation collection and the results of each
 * setup Parameter's Clone call, so the copy does not hold the original's preparation collection.
 */
using System.Collections.ObjectModel;
using System.Linq;
using CalroVex.InstrumentSupport;
using CalroVex.MercuryCommonNotificationService;
using CalroVex.MercuryCommonTestService.Model;
using CalroVex.MercuryCommonUnitsService;

namespace CalroVex.ZenvoTor
{
    /// <summary>
    /// Gartanor TGA procedure: the main segments, the buoyancy preparation segments and the
    /// initial setup section.
    /// </summary>
    public class GartanorTGAProcedure : Procedure, IGartanorTGAProcedure
    {
        /// <summary>
        /// The checker is only stored, and callers can read or replace it later; unitsService and
        /// instrumentService are used only to build the first preparation segment.
        /// </summary>
        public GartanorTGAProcedure(IUnitsService unitsService, IMercuryInstrument instrumentService, INotificationService notificationService, IHPTGAModelChecker hptgaModelChecker)
        {
            HPTGAModelChecker = hptgaModelChecker;

            // The preparation starts with one Goto segment, the one the service takes its goto-rate
            // limits from.
            PrepSegments = new ObservableCollection<ISegment> { new GotoSegment(unitsService, instrumentService) };
        }

        /// <summary>
        /// Gets the buoyancy preparation segments.
        /// </summary>
        public ObservableCollection<ISegment> PrepSegments { get; private set; }

        /// <summary>
        /// Gets the preparation segments followed by the main segments.
        /// </summary>
        public ObservableCollection<ISegment> AllSegments => new ObservableCollection<ISegment>(PrepSegments.Concat(Segments));

        public bool BuoyancySegmentsAreSelected { get; set; }

        /// <summary>
        /// Set by the constructor and replaceable afterwards, so the checker may be null if the
        /// constructor was given null.
        /// </summary>
        public IHPTGAModelChecker HPTGAModelChecker { get; set; }

        public bool SkipWeightStabilization { get; set; }

        /// <summary>
        /// The gas selection starts at 1, and every other setup Parameter starts at the Parameter
        /// constructor's default.
        /// </summary>
        public Parameter InitialGasSelection { get; private set; } = new Parameter(1);
        public Parameter InitialGasFlow { get; private set; } = new Parameter();
        public Parameter InitialPressureRate { get; private set; } = new Parameter();
        public Parameter InitialPressure { get; private set; } = new Parameter();
        public Parameter InitialTemperature { get; private set; } = new Parameter();
        public Parameter InitialGas2Flow { get; private set; } = new Parameter();
        public Parameter InitialGas3Flow { get; private set; } = new Parameter();
        public Parameter InitialGas4Flow { get; private set; } = new Parameter();
        public Parameter InitialGas2Enabled { get; private set; } = new Parameter();
        public Parameter InitialGas3Enabled { get; private set; } = new Parameter();
        public Parameter InitialGas4Enabled { get; private set; } = new Parameter();

        /// <summary>
        /// Empties the existing collection in place instead of replacing it, so observers of
        /// PrepSegments see the removals, including the seeded Goto segment. Collections returned
        /// earlier by AllSegments are separate collections and keep their segments.
        /// </summary>
        public void ClearPrepSegments()
        {
            PrepSegments.Clear();
        }

        public override object Clone()
        {
            // The cast needs base.Clone to return an object of this runtime type. Any references
            // that base.Clone carried over for PrepSegments and the setup Parameters are replaced
            // below.
            GartanorTGAProcedure clone = (GartanorTGAProcedure)base.Clone();
            // Each preparation segment is cloned one by one into a new collection, in the same
            // order.
            clone.PrepSegments = new ObservableCollection<ISegment>(PrepSegments.Select(segment => (ISegment)segment.Clone()));
            clone.InitialGasSelection = (Parameter)InitialGasSelection.Clone();
            clone.InitialGasFlow = (Parameter)InitialGasFlow.Clone();
            clone.InitialPressureRate = (Parameter)InitialPressureRate.Clone();
            clone.InitialPressure = (Parameter)InitialPressure.Clone();
            clone.InitialTemperature = (Parameter)InitialTemperature.Clone();
            clone.InitialGas2Flow = (Parameter)InitialGas2Flow.Clone();
            clone.InitialGas3Flow = (Parameter)InitialGas3Flow.Clone();
            clone.InitialGas4Flow = (Parameter)InitialGas4Flow.Clone();
            clone.InitialGas2Enabled = (Parameter)InitialGas2Enabled.Clone();
            clone.InitialGas3Enabled = (Parameter)InitialGas3Enabled.Clone();
            clone.InitialGas4Enabled = (Parameter)InitialGas4Enabled.Clone();
            return clone;
        }
    }
}
