// Stand-in for the host application's procedure model: procedures, UI segments, parameters and
// limits. The host program can't be had here; this holds only the members the plug-in calls.
// A segment keeps its values in its instrument segment, so what is sent to the instrument and
// read back keeps them.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using CalroVex.InstrumentGartanorTypesTga.Segments;
using CalroVex.InstrumentSupport;
using CalroVex.MercuryCommonTestService.Enums;
using CalroVex.MercuryCommonUnitsService;

namespace CalroVex.MercuryCommonTestService.Model
{
    /// <summary>
    /// A value with its range and an enabled flag.
    /// </summary>
    public class Parameter : ICloneable
    {
        public Parameter(double value = 0.0)
        {
            DoubleValue = value;
        }

        public double DoubleValue { get; set; }
        public double MinValue { get; set; }
        public double MaxValue { get; set; }
        public bool Enabled { get; set; }

        public void ResetValueToMinValue()
        {
            DoubleValue = MinValue;
        }

        public object Clone()
        {
            return MemberwiseClone();
        }
    }

    public class TestLimits
    {
        public Parameter GotoRate { get; } = new Parameter();
    }

    /// <summary>
    /// Rate limits of a running segment while it is edited (°C/min).
    /// </summary>
    public class EditTime
    {
        public double? MaxTemperatureRate { get; set; }
        public double? MinTemperatureRate { get; set; }
    }

    public interface IProcedure : ICloneable
    {
        ObservableCollection<ISegment> Segments { get; }
        MercuryProcedureType ProcedureType { get; set; }
        double MinValue { get; set; }
        double MaxValue { get; set; }
        bool ValidateEnabled { get; set; }
        KeyValuePair<int, string>[] Signals { get; set; }
        void ClearSegments();
        bool Validate(bool showErrors);
        void ForceRemainingTimeRefresh();
        void ReEvaluateStatuses();
    }

    public class Procedure : IProcedure
    {
        public ObservableCollection<ISegment> Segments { get; private set; } = new ObservableCollection<ISegment>();
        public MercuryProcedureType ProcedureType { get; set; }
        public double MinValue { get; set; }
        public double MaxValue { get; set; }
        public bool ValidateEnabled { get; set; } = true;
        public KeyValuePair<int, string>[] Signals { get; set; } = new KeyValuePair<int, string>[0];

        public void ClearSegments()
        {
            Segments.Clear();
        }

        /// <summary>
        /// A procedure with no segments can't run; with validation off nothing is checked.
        /// </summary>
        public bool Validate(bool showErrors)
        {
            return !ValidateEnabled || Segments.Count > 0;
        }

        // The host refreshes its remaining-time and segment-status display here; the stand-in has none.
        public void ForceRemainingTimeRefresh()
        {
        }

        public void ReEvaluateStatuses()
        {
        }

        public virtual object Clone()
        {
            Procedure clone = (Procedure)MemberwiseClone();
            clone.Segments = new ObservableCollection<ISegment>(Segments.Select(segment => (ISegment)segment.Clone()));
            clone.Signals = (KeyValuePair<int, string>[])Signals.Clone();
            return clone;
        }
    }

    public interface ISegment : ICloneable
    {
        SegmentType Type { get; }
        bool IsSelected { get; set; }
        IUnitsService UnitsService { get; set; }
        InstrumentItemSegment InstrumentItemSegment { get; }
        EditTime EditTime { get; }
    }

    public abstract class Segment : ISegment, IEditableObject, IDisposable
    {
        private string[] _valuesBeforeEdit;

        protected Segment(IUnitsService unitsService, SegmentType type, InstrumentItemSegment instrumentItemSegment)
        {
            UnitsService = unitsService;
            Type = type;
            InstrumentItemSegment = instrumentItemSegment;
        }

        public SegmentType Type { get; }
        public bool IsSelected { get; set; }
        public IUnitsService UnitsService { get; set; }
        public InstrumentItemSegment InstrumentItemSegment { get; set; }
        public ObservableCollection<ISegment> SegmentCollection { get; set; }
        public EditTime EditTime { get; set; }

        public string Value
        {
            get => InstrumentItemSegment.Values[0];
            set => InstrumentItemSegment.Values[0] = value;
        }

        public string Value2
        {
            get => InstrumentItemSegment.Values[1];
            set => InstrumentItemSegment.Values[1] = value;
        }

        public string Value3
        {
            get => InstrumentItemSegment.Values[2];
            set => InstrumentItemSegment.Values[2] = value;
        }

        public bool ValueAsBool
        {
            get => Value == bool.TrueString;
            set => Value = value.ToString();
        }

        public double DoubleValue => double.Parse(Value, CultureInfo.InvariantCulture);

        public void SetDoubleValue(double value)
        {
            Value = value.ToString(CultureInfo.InvariantCulture);
        }

        public virtual object Clone()
        {
            Segment clone = (Segment)MemberwiseClone();
            clone.InstrumentItemSegment = (InstrumentItemSegment)InstrumentItemSegment.Clone();
            return clone;
        }

        public void BeginEdit()
        {
            _valuesBeforeEdit = (string[])InstrumentItemSegment.Values.Clone();
        }

        public void EndEdit()
        {
            _valuesBeforeEdit = null;
        }

        public void CancelEdit()
        {
            if (_valuesBeforeEdit != null)
                InstrumentItemSegment.Values = _valuesBeforeEdit;
            _valuesBeforeEdit = null;
        }

        // The stand-in segment holds no host resources to release.
        public void Dispose()
        {
        }
    }

    /// <summary>
    /// A segment whose ranges follow the gases in use.
    /// </summary>
    public interface IGasAffectedSegment
    {
        void UpdateLimits(double tempMax, double tempMin, double pressureMax, double pressureMin, double flowMax, double flowMin);
    }

    public abstract class GasAffectedSegment : Segment, IGasAffectedSegment
    {
        protected GasAffectedSegment(IUnitsService unitsService, SegmentType type, InstrumentItemSegment instrumentItemSegment)
            : base(unitsService, type, instrumentItemSegment)
        {
        }

        public double TempMax { get; private set; }
        public double TempMin { get; private set; }
        public double PressureMax { get; private set; }
        public double PressureMin { get; private set; }
        public double FlowMax { get; private set; }
        public double FlowMin { get; private set; }

        public void UpdateLimits(double tempMax, double tempMin, double pressureMax, double pressureMin, double flowMax, double flowMin)
        {
            TempMax = tempMax;
            TempMin = tempMin;
            PressureMax = pressureMax;
            PressureMin = pressureMin;
            FlowMax = flowMax;
            FlowMin = flowMin;
        }
    }

    /// <summary>
    /// A gas channel of the blending module: the selected channel among its (id, name) list.
    /// </summary>
    public class GdmChannel : ICloneable
    {
        public int SelectedChannel { get; set; }
        public List<KeyValuePair<int, string>> ChannelList { get; set; }

        public object Clone()
        {
            return MemberwiseClone();
        }
    }

    public interface ISupportGdmChannelSelection
    {
        GdmChannel ChannelA { get; }
        GdmChannel ChannelB { get; }
    }

    public class GotoSegment : Segment
    {
        public GotoSegment(IUnitsService unitsService, IMercuryInstrument instrument)
            : base(unitsService, SegmentType.Goto, new InstrumentItemSegment(196609u, "25"))
        {
        }
    }

    public class RampSegment : Segment
    {
        public RampSegment(IUnitsService unitsService, IMercuryInstrument instrument)
            : base(unitsService, SegmentType.Ramp, new InstrumentItemSegment(196610u, "10", "100"))
        {
        }
    }

    public class IsoThermalSegment : Segment
    {
        public IsoThermalSegment(IUnitsService unitsService, IMercuryInstrument instrument)
            : base(unitsService, SegmentType.IsoThermal, new InstrumentItemSegment(196611u, "1"))
        {
        }
    }

    public class DataOnOffSegment : Segment
    {
        public DataOnOffSegment(IUnitsService unitsService, IMercuryInstrument instrument)
            : base(unitsService, SegmentType.DataOnOff, new InstrumentItemSegment(196612u, bool.TrueString))
        {
        }
    }

    public class ElectroMagnetSegment : Segment
    {
        public ElectroMagnetSegment(IUnitsService unitsService, IMercuryInstrument instrument)
            : base(unitsService, SegmentType.ElectroMagnet, new InstrumentItemSegment(196613u, bool.TrueString, "100"))
        {
        }
    }

    /// <summary>
    /// Equilibrates at a pressure (Pa, Value) and a temperature (°C, Value2).
    /// </summary>
    public class EquilibrateTPSegment750 : GasAffectedSegment
    {
        public EquilibrateTPSegment750(IUnitsService unitsService, IMercuryInstrument instrument)
            : base(unitsService, SegmentType.EquilibrateTP750, new InstrumentItemSegment(196614u, "100000", "25"))
        {
        }
    }

    /// <summary>
    /// Conditions on a gas line (Value), at a flow (Value2) and a pressure (bar, Value3).
    /// </summary>
    public class GasLineAndPressureSegment : GasAffectedSegment, ISupportGdmChannelSelection
    {
        public GasLineAndPressureSegment(IUnitsService unitsService, IMercuryInstrument instrument)
            : base(unitsService, SegmentType.ConditioningGasLineAndPressure, new InstrumentItemSegment(196615u, "1", "50", "1"))
        {
            ChannelA = new GdmChannel { ChannelList = instrument.BlendingGdm.ChannelList };
            ChannelB = new GdmChannel { ChannelList = instrument.BlendingGdm.ChannelList };
        }

        public GdmChannel ChannelA { get; private set; }
        public GdmChannel ChannelB { get; private set; }

        public override object Clone()
        {
            GasLineAndPressureSegment clone = (GasLineAndPressureSegment)base.Clone();
            clone.ChannelA = (GdmChannel)ChannelA.Clone();
            clone.ChannelB = (GdmChannel)ChannelB.Clone();
            return clone;
        }
    }

    /// <summary>
    /// Conditions on a gas line (Value) at a flow (Value3), with gases 2 to 4 on or off.
    /// </summary>
    public class GasLineSegment750 : GasAffectedSegment
    {
        public GasLineSegment750(IUnitsService unitsService, IMercuryInstrument instrument)
            : base(unitsService, SegmentType.ConditioningGasLine750, new InstrumentItemSegment(196616u, "1", null, "50", bool.FalseString, bool.FalseString, bool.FalseString))
        {
        }

        public bool Gas2Enabled
        {
            get => InstrumentItemSegment.Values[3] == bool.TrueString;
            set => InstrumentItemSegment.Values[3] = value.ToString();
        }

        public bool Gas3Enabled
        {
            get => InstrumentItemSegment.Values[4] == bool.TrueString;
            set => InstrumentItemSegment.Values[4] = value.ToString();
        }

        public bool Gas4Enabled
        {
            get => InstrumentItemSegment.Values[5] == bool.TrueString;
            set => InstrumentItemSegment.Values[5] = value.ToString();
        }

        /// <summary>
        /// Gets the chemical behaviour and flow range of gases 2 to 4.
        /// </summary>
        public (string ChemicalBehavior, double FlowMin, double FlowMax)[] Gases { get; private set; } = new (string, double, double)[3];

        public void updateGases(string gas2Behavior, double gas2FlowMin, double gas2FlowMax, string gas3Behavior, double gas3FlowMin, double gas3FlowMax, string gas4Behavior, double gas4FlowMin, double gas4FlowMax)
        {
            Gases = new[] { (gas2Behavior, gas2FlowMin, gas2FlowMax), (gas3Behavior, gas3FlowMin, gas3FlowMax), (gas4Behavior, gas4FlowMin, gas4FlowMax) };
        }
    }

    public class PrepEndSegment : Segment
    {
        public PrepEndSegment(IUnitsService unitsService, IMercuryInstrument instrument)
            : base(unitsService, SegmentType.PrepEnd, new GartanorTGAPrepEndSegment())
        {
        }
    }

    public class Measure1Segment : Segment
    {
        public Measure1Segment(IUnitsService unitsService, IMercuryInstrument instrument)
            : base(unitsService, SegmentType.Measure1, new GartanorTGAMeasure1Segment())
        {
        }
    }

    public class Measure2Segment : Segment
    {
        public Measure2Segment(IUnitsService unitsService, IMercuryInstrument instrument)
            : base(unitsService, SegmentType.Measure2, new GartanorTGAMeasure2Segment())
        {
        }
    }

    public class Measure3Segment : Segment
    {
        public Measure3Segment(IUnitsService unitsService, IMercuryInstrument instrument)
            : base(unitsService, SegmentType.Measure3, new GartanorTGAMeasure3Segment())
        {
        }
    }
}
