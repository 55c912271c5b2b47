// Stand-in for the Gartanor TGA instrument driver: its Cortex node (gas lines and conditions), the
// set-procedure command with its setup section, and the marker segments. Only the members the
// plug-in calls; values are what the host (or a test) configures.
using System.Collections.Generic;
using CalroVex.InstrumentMercury;
using CalroVex.InstrumentSupport;

namespace CalroVex.InstrumentGartanorTGA.Nodes
{
    /// <summary>
    /// One configured gas: temperature (°C), pressure (Pa) and flow ranges.
    /// </summary>
    public class GartanorGasTypeRecord
    {
        public double TempMin { get; set; }
        public double TempMax { get; set; }
        public double PressureMin { get; set; }
        public double PressureMax { get; set; }
        public double FlowMin { get; set; }
        public double FlowMax { get; set; }
        public string ChemicalBehavior { get; set; }
    }

    public class StandbyConditions
    {
        public int GasLine { get; set; }
        public int RoomGasLine { get; set; }
    }

    public class Conditions750
    {
        public bool Flow2Enabled { get; set; }
        public bool Flow3Enabled { get; set; }
        public bool Flow4Enabled { get; set; }
    }

    public class TGACortexNode : CortexNode
    {
        private Dictionary<int, int> _gasLineDictionary;

        /// <summary>
        /// Gets or sets the gas record index (into GasTypeRecords) of each gas line (1-based).
        /// </summary>
        public Dictionary<int, int> GasLineDictionary
        {
            get => _gasLineDictionary;
            set
            {
                _gasLineDictionary = value;
                RaisePropertyChanged(nameof(GasLineDictionary));
            }
        }

        public List<GartanorGasTypeRecord> GasTypeRecords { get; set; }
        public StandbyConditions StandbyConditions { get; set; }
        public Conditions750 RoomConditions750 { get; set; }
        public Conditions750 StandbyConditions750 { get; set; }
    }
}

namespace CalroVex.InstrumentGartanorTypesTga.Actions.Commands.CORTEX
{
    /// <summary>
    /// The setup section of a procedure as the instrument takes it (pressures in bar).
    /// </summary>
    public class TGASetupSectionData
    {
        public uint mPanType;
        public uint mWaitForWeightStabilization;
        public uint mIsBuoyancyTemplateProcedure;
        public uint mGasLine;
        public float mFlow1;
        public float mRate1;
        public float mPressure1;
        public float mTemperature1;
        public bool mGas2Enabled750;
        public float mGas2Flow750;
        public bool mGas3Enabled750;
        public float mGas3Flow750;
        public bool mGas4Enabled750;
        public float mGas4Flow750;
    }

    public class TGACmdSetProcedureAction : MercuryProcedure
    {
        public TGACmdSetProcedureAction()
        {
            SetupSection = new TGASetupSectionData();
        }
    }
}

namespace CalroVex.InstrumentGartanorTypesTga.Segments
{
    public class GartanorTGAPrepEndSegment : InstrumentItemSegment
    {
        public GartanorTGAPrepEndSegment() : base(196640u)
        {
        }
    }

    public class GartanorTGAMeasure1Segment : InstrumentItemSegment
    {
        public GartanorTGAMeasure1Segment() : base(196641u)
        {
        }
    }

    public class GartanorTGAMeasure2Segment : InstrumentItemSegment
    {
        public GartanorTGAMeasure2Segment() : base(196642u)
        {
        }
    }

    public class GartanorTGAMeasure3Segment : InstrumentItemSegment
    {
        public GartanorTGAMeasure3Segment() : base(196643u)
        {
        }
    }
}
