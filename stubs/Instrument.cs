// Stand-in for the instrument driver layer (device, procedures, standards, pans, Cortex node).
// The real driver talks to the analyser, which can't be had here; this holds only the members
// the plug-in calls, with the values the host (or a test) configures.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using CalroVex.InstrumentMercury;
using CalroVex.InstrumentMercuryTypes.Statuses;
using CalroVex.InstrumentSupport.TrayAndPans;
using CalroVex.MercuryDeviceSupport;

namespace CalroVex.InstrumentSupport
{
    public enum MercuryProcedureType
    {
        GartanorWeightTGAProcedureId,
        GartanorManualBuoyancyTGAProcedureId,
        GartanorAutomatedBuoyancyTGAProcedureId,
        KCellCalibrationTGAProcedureId,
        KCGartanorCalibrationTGAProcedureId,
        KCalCalibrationTGAProcedureId,
        AutoMassAdjustBlanks,
        AutoMassAdjustStandards,
        CelMassAdjustBlanks,
        CelMassAdjustStandards,
        TGA,
        TGABuoyancy,
    }

    public enum MercuryStandardType
    {
        KCELLTEMP,
        HEATCP,
    }

    public enum DefaultStandardsEnum
    {
        User,
        Cell18C,
        Curie,
        Zinc,
        Apollo,
    }

    public class MercuryStandard
    {
        public string UserName { get; set; }
        public DefaultStandardsEnum Standard { get; set; }
    }

    public class MercuryTemperatureKCellStandard : MercuryStandard
    {
        public float UserTemperature { get; set; }
    }

    public interface IInstrumentItem
    {
    }

    public interface IMercurySegment
    {
        uint Id { get; }
    }

    /// <summary>
    /// One segment as the instrument holds it: its id, a tag unique to the segment, and its values.
    /// </summary>
    public class InstrumentItemSegment : IMercurySegment, ICloneable
    {
        public InstrumentItemSegment(uint id, params string[] values)
        {
            Id = id;
            UniqueTag = Guid.NewGuid();
            Values = new string[Math.Max(3, values.Length)];
            values.CopyTo(Values, 0);
        }

        public uint Id { get; }
        public Guid UniqueTag { get; set; }
        public string[] Values { get; set; }

        public object Clone()
        {
            InstrumentItemSegment clone = (InstrumentItemSegment)MemberwiseClone();
            clone.Values = (string[])Values.Clone();
            return clone;
        }
    }

    /// <summary>
    /// The signal ids a procedure records.
    /// </summary>
    public class SignalSection : List<int>
    {
        public void AddList(IEnumerable<int> signalIds)
        {
            AddRange(signalIds);
        }
    }

    public interface IMercuryProcedure : IInstrumentItem, IList<IMercurySegment>
    {
        object SetupSection { get; }
        SignalSection SignalSection { get; }
        Guid ProcedureGuid { get; set; }
        bool IsCalibration { get; set; }
        MercuryProcedureType TemplateType { get; set; }
    }

    public class MercuryProcedure : List<IMercurySegment>, IMercuryProcedure
    {
        public object SetupSection { get; set; }
        public SignalSection SignalSection { get; } = new SignalSection();
        public Guid ProcedureGuid { get; set; }
        public bool IsCalibration { get; set; }
        public MercuryProcedureType TemplateType { get; set; }

        /// <summary>
        /// A copy whose segments are copies too, so that a test loading it can't change this one.
        /// </summary>
        public MercuryProcedure Copy()
        {
            MercuryProcedure copy = (MercuryProcedure)Activator.CreateInstance(GetType());
            copy.AddRange(this.Select(segment => (IMercurySegment)((InstrumentItemSegment)segment).Clone()));
            copy.SignalSection.AddRange(SignalSection);
            copy.SetupSection = SetupSection;
            copy.ProcedureGuid = ProcedureGuid;
            copy.IsCalibration = IsCalibration;
            copy.TemplateType = TemplateType;
            return copy;
        }
    }

    /// <summary>
    /// Instrument limits: temperatures in °C, pressures in bar.
    /// </summary>
    public class InstrumentLimits
    {
        public float MaxServiceTemperature { get; set; }
        public float MaxTemperature { get; set; }
        public float MinTemperature { get; set; }
        public float MinPressure { get; set; }
        public float MaxPressure { get; set; }
        public float MinFlow { get; set; }
        public float MaxFlow { get; set; }
    }

    /// <summary>
    /// The gas blending module: its gas channels (id, name) and the two gases it blends.
    /// </summary>
    public class GdmModule
    {
        public List<KeyValuePair<int, string>> ChannelList { get; } = new List<KeyValuePair<int, string>>();
        public int PrimaryGas { get; set; }
        public int SecondaryGas { get; set; }
    }

    public interface IMercuryInstrument
    {
        IMercuryProcedure GetProcedureOfType(MercuryProcedureType type, float upperLimit, float lowerLimit);
        CortexNode Cortex { get; }
        InstrumentLimits Limits { get; }
        List<MercuryPanType> PanTypesList { get; }
        MercuryPanType GetDefaultPanType();
        int MinPanNumber { get; }
        string SignalIdToName(int signalId);
        MercuryInstrumentTypes GetInstrumentType { get; }
        GdmModule BlendingGdm { get; }
    }

    /// <summary>
    /// The device as the host configured it.
    /// </summary>
    public class TgaInstrument : IMercuryInstrument
    {
        public Dictionary<MercuryProcedureType, MercuryProcedure> Procedures { get; } = new Dictionary<MercuryProcedureType, MercuryProcedure>();
        public Dictionary<int, string> SignalNames { get; } = new Dictionary<int, string>();
        public CortexNode Cortex { get; set; }
        public InstrumentLimits Limits { get; } = new InstrumentLimits();
        public List<MercuryPanType> PanTypesList { get; } = new List<MercuryPanType>();
        public int MinPanNumber { get; set; }
        public MercuryInstrumentTypes GetInstrumentType { get; set; }
        public GdmModule BlendingGdm { get; } = new GdmModule();

        /// <summary>
        /// A copy of the procedure configured for that type, else an empty one of that type.
        /// </summary>
        public IMercuryProcedure GetProcedureOfType(MercuryProcedureType type, float upperLimit, float lowerLimit)
        {
            return Procedures.TryGetValue(type, out MercuryProcedure procedure) ? procedure.Copy() : new MercuryProcedure { TemplateType = type };
        }

        /// <summary>
        /// The first pan type listed is the device's default.
        /// </summary>
        public MercuryPanType GetDefaultPanType()
        {
            return PanTypesList.FirstOrDefault();
        }

        public string SignalIdToName(int signalId)
        {
            return SignalNames.TryGetValue(signalId, out string name) ? name : signalId.ToString();
        }
    }
}

namespace CalroVex.InstrumentSupport.TrayAndPans
{
    public enum PanKind
    {
        Platinum,
        Ceramic,
        Aluminum,
    }

    public enum MercurySensorLocation
    {
        TopPosition,
    }

    public class MercuryPanType
    {
        public PanKind PanType { get; set; }
    }

    public interface IThermalPan
    {
        PanKind PanType { get; set; }
    }

    public class TareablePan : IThermalPan
    {
        public TareablePan(int number, PanKind panType, MercurySensorLocation location)
        {
            Number = number;
            PanType = panType;
            Location = location;
        }

        public int Number { get; }
        public PanKind PanType { get; set; }
        public MercurySensorLocation Location { get; }
    }

    /// <summary>
    /// The top temperature (°C) of each pan material, as the host configures it.
    /// </summary>
    public static class PanTypeLimitsNames
    {
        public static Dictionary<PanKind, float> MaxLimits { get; } = new Dictionary<PanKind, float>();

        /// <summary>
        /// The material's top temperature; a material with none configured sets no bound.
        /// </summary>
        public static float GetMaxLimit(PanKind panType)
        {
            return MaxLimits.TryGetValue(panType, out float limit) ? limit : float.MaxValue;
        }
    }
}

namespace CalroVex.InstrumentMercury
{
    public enum MercuryInstrumentModels
    {
        Gartanor3000,
        Gartanor7XX,
    }

    /// <summary>
    /// The instrument's Cortex node: its model and real-time signal status.
    /// </summary>
    public class CortexNode : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public MercuryInstrumentModels Model { get; set; }
        public MercuryRealTimeSignalsStatus RealTimeSignalsStatus { get; set; } = new MercuryRealTimeSignalsStatus();

        protected void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

namespace CalroVex.InstrumentMercuryTypes.Statuses
{
    public class MercuryRealTimeSignalsStatus : ICloneable
    {
        public List<int> SignalList { get; set; } = new List<int>();

        public object Clone()
        {
            return new MercuryRealTimeSignalsStatus { SignalList = new List<int>(SignalList) };
        }
    }
}

namespace CalroVex.MercuryDeviceSupport
{
    public enum MercuryInstrumentTypes
    {
        HPTGA,
        TAWM,
        Q800DSC,
        Discovery,
        Q800TMA,
        Ruby,
    }
}
