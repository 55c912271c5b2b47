// Stand-in for the host application's test framework: the test and test-service bases that the
// plug-in derives from, and the calls through which the host reaches the plug-in's overrides.
// The host program can't be had here; this holds only the members the plug-in calls.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Threading;
using CalroVex.InstrumentSupport;
using CalroVex.InstrumentSupport.TrayAndPans;
using CalroVex.MercuryCommonApplicationService;
using CalroVex.MercuryCommonNotificationService;
using CalroVex.MercuryCommonPublicInterfaces;
using CalroVex.MercuryCommonSignalsService;
using CalroVex.MercuryCommonTestService.Model;
using CalroVex.MercuryCommonTestService.Model.Enums;
using CalroVex.MercuryCommonUnitsService;

namespace CalroVex.MercuryCommonTestService
{
    public enum MercuryTestStatus
    {
        Unknown,
        Clean,
        NotRun,
        Paused,
        Running,
    }

    public interface ITest
    {
        IProcedure Procedure { get; }
        MercuryProcedureType TestType { get; }
        bool IsEditing { get; }
        void ValidateTest();
        void ReAdjustProcedureLimits();
        void DispatchAction(Action action);
        void CancelEdit();
    }

    public interface ITestService
    {
        bool IsEditingSegments { get; }
        ITriosPluginDelegate TriosPluginDelegate { get; }
        INotificationService NotificationService { get; }
        void CancelEdit(SegmentCollection collection);
    }

    public interface ITestSupport
    {
        IList<ISegment> SegmentSource { get; }
    }
}

namespace CalroVex.MercuryCommonTestService.Enums
{
    public enum SegmentType
    {
        Goto,
        Ramp,
        IsoThermal,
        DataOnOff,
        ElectroMagnet,
        EquilibrateTP750,
        ConditioningGasLineAndPressure,
        ConditioningGasLine750,
        PrepEnd,
        Measure1,
        Measure2,
        Measure3,
    }
}

namespace CalroVex.MercuryCommonTestService.Model.Enums
{
    public enum SegmentCollection
    {
        Current,
        Running,
        Procedure,
    }
}

namespace CalroVex.MercuryCommonTestService.Model
{
    public abstract class Test : ITest, ICloneable, IDisposable, INotifyPropertyChanged
    {
        protected ITestService _testService;
        protected Dispatcher _dispatcher;
        protected IProcedure _procedure;
        protected IProcedure _procedureBackup;
        protected Guid _procedureId;
        protected bool _updateProcedureGuid = true;
        protected MercuryStandard _standard;
        protected List<MercuryStandard> _standardList;
        private MercuryProcedureType _testType;

        protected Test(ITestService testService, Dispatcher dispatcher, IUnitsService unitsService, IMercuryInstrument instrumentService, IApplicationService applicationService, MercuryTestStatus status)
        {
            _testService = testService;
            _dispatcher = dispatcher;
            UnitsService = unitsService;
            InstrumentService = instrumentService;
            ApplicationService = applicationService;
            Status = status;
            _procedure = CreateDerivedProcedure();
            if (instrumentService != null)
                SamplePan = CreateSamplePanObject();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public ITestService TestService => _testService;
        public IUnitsService UnitsService { get; }
        public IMercuryInstrument InstrumentService { get; }
        public IApplicationService ApplicationService { get; }
        public MercuryTestStatus Status { get; set; }
        public bool IsRunning => Status == MercuryTestStatus.Running;
        public bool IsValid { get; private set; }
        public bool IsEditing { get; set; }
        public bool ReadOnly { get; set; }
        public IThermalPan SamplePan { get; }
        public TestLimits Limits { get; } = new TestLimits();
        public List<MercuryStandard> StandardList => _standardList;
        public float LowerLimit => InstrumentService.Limits.MinTemperature;

        public IProcedure Procedure
        {
            get => _procedure;
            set
            {
                _procedure = value;
                RaisePropertyChanged(nameof(Procedure));
            }
        }

        /// <summary>
        /// Gets or sets the procedure template; setting it loads the instrument's procedure of
        /// that type, as the host's template picker does.
        /// </summary>
        public MercuryProcedureType TestType
        {
            get => _testType;
            set
            {
                FromInstrument(InstrumentService.GetProcedureOfType(value, UpperLimit, LowerLimit), InstrumentService);
                SetStandardList();
            }
        }

        public Guid ProcedureId
        {
            get => _procedureId;
            set
            {
                _procedureId = value;
                RaisePropertyChanged(nameof(ProcedureId));
            }
        }

        public MercuryStandard Standard
        {
            get => _standard;
            set
            {
                _standard = value;
                RaisePropertyChanged(nameof(Standard));
                RecalculateTemplate();
            }
        }

        public abstract float UpperLimit { get; }
        public abstract int MinPanNumber { get; }
        public abstract MercuryPanType SelectedPanType { get; set; }

        protected void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected void TestTypeField(MercuryProcedureType testType)
        {
            _testType = testType;
            RaisePropertyChanged(nameof(TestType));
        }

        protected void StandardField(MercuryStandard standard)
        {
            _standard = standard;
        }

        protected void RegenerateProcedureGuidIfAllowed(string caller = null)
        {
            if (_updateProcedureGuid)
                ProcedureId = Guid.NewGuid();
        }

        // The host resolves the test's data file path here; the stand-in keeps no data files.
        protected void SetResolvedPath()
        {
        }

        // The host fits each segment's own ranges to the test's limits here; the stand-in's
        // segments carry no ranges but the gas limits that the plug-in sets.
        protected void AdjustSegmentRanges(ObservableCollection<ISegment> segments)
        {
        }

        public void ValidateTest()
        {
            IsValid = _procedure != null && _procedure.Validate(false) && PanNumbersValid() && CanRunTestType(out _);
            RaisePropertyChanged(nameof(IsValid));
        }

        /// <summary>
        /// Runs the action now on the dispatcher's own thread, else queues it there.
        /// </summary>
        public void DispatchAction(Action action)
        {
            if (_dispatcher.CheckAccess())
                action();
            else
                _dispatcher.BeginInvoke(DispatcherPriority.Normal, action);
        }

        public void RecalculateTemplate()
        {
            if (_standard != null)
                UpdateTestFromStandard();
        }

        /// <summary>
        /// The standards editor's call for a new standard of this instrument.
        /// </summary>
        public MercuryStandard NewStandard(MercuryStandardType type)
        {
            return CreateInstrumentStandard(type);
        }

        public void FromInstrument(IMercuryProcedure procedure, IMercuryInstrument instrument)
        {
            TestTypeField(procedure.TemplateType);
            FromInstrumentImpl(procedure, instrument);
        }

        public virtual void FromInstrumentImpl(IMercuryProcedure instrumentProcedure, IMercuryInstrument instrument)
        {
            _procedure.ClearSegments();
            _procedure.ProcedureType = TestType;
            foreach (IMercurySegment instrumentSegment in instrumentProcedure)
            {
                Segment segment = MercuryCommonTestService.Model.TestService.GetUiSegmentFromInstrument(instrumentSegment, UnitsService, instrument);
                if (segment == null)
                    continue;
                segment.InstrumentItemSegment = (InstrumentItemSegment)instrumentSegment;
                _procedure.Segments.Add(segment);
            }
            _procedure.Signals = instrumentProcedure.SignalSection.Select(signal => new KeyValuePair<int, string>(signal, instrument.SignalIdToName(signal))).ToArray();
            LoadInstrumentProcedureSetupSectionIntoTest(instrumentProcedure, _procedure, instrument);
        }

        public virtual IInstrumentItem ToInstrument()
        {
            IMercuryProcedure instrumentProcedure = CreateInstrumentProcedureFromUiProcedure(InstrumentService, _procedure);
            foreach (ISegment segment in _procedure.Segments)
                instrumentProcedure.Add(segment.InstrumentItemSegment);
            foreach (KeyValuePair<int, string> signal in _procedure.Signals)
                instrumentProcedure.SignalSection.Add(signal.Key);
            instrumentProcedure.ProcedureGuid = ProcedureId;
            instrumentProcedure.TemplateType = TestType;
            return instrumentProcedure;
        }

        public virtual void CopyFrom(object o)
        {
            if (!(o is Test other))
                return;
            _standard = other._standard;
            _standardList = other._standardList;
            if (SamplePan != null && other.SamplePan != null)
                SamplePan.PanType = other.SamplePan.PanType;
        }

        /// <summary>
        /// Reloads the instrument's procedure of this type before the standard is applied to it.
        /// </summary>
        protected virtual void UpdateTestFromStandard()
        {
            FromInstrument(InstrumentService.GetProcedureOfType(TestType, UpperLimit, LowerLimit), InstrumentService);
        }

        protected virtual List<KeyValuePair<int, string>> AdjustSignalsForNormalUser(List<KeyValuePair<int, string>> signalsToSet)
        {
            return signalsToSet;
        }

        public virtual void Dispose()
        {
            PropertyChanged = null;
        }

        public abstract object Clone();
        public abstract void ReAdjustProcedureLimits();
        public abstract void ApplyEdit();
        public abstract void CancelEdit();
        public abstract void BeginEdit(bool preserveUniqueTags = false);
        public abstract IProcedure CreateDerivedProcedure();
        public abstract void LoadInstrumentProcedureSetupSectionIntoTest(IMercuryProcedure fromProcedureRequest, IProcedure toUiProcedure, IMercuryInstrument instrument);
        public abstract IMercuryProcedure CreateInstrumentProcedureFromUiProcedure(IMercuryInstrument instrument, IProcedure fromUiProcedure);
        protected abstract MercuryStandard CreateInstrumentStandard(MercuryStandardType type);
        protected abstract bool PanNumbersValid();
        protected abstract bool CanRunTestType(out string reason);
        protected abstract void SetStandardList(bool refreshTemplate = true);
        protected abstract IThermalPan CreateSamplePanObject();
    }

    public abstract class TestService : ITestService, ITestSupport, INotifyPropertyChanged
    {
        // One maker for each segment kind the service offers.
        private static readonly Func<IUnitsService, IMercuryInstrument, Segment>[] SegmentKinds =
        {
            (units, instrument) => new GotoSegment(units, instrument),
            (units, instrument) => new RampSegment(units, instrument),
            (units, instrument) => new IsoThermalSegment(units, instrument),
            (units, instrument) => new DataOnOffSegment(units, instrument),
            (units, instrument) => new ElectroMagnetSegment(units, instrument),
            (units, instrument) => new EquilibrateTPSegment750(units, instrument),
            (units, instrument) => new GasLineAndPressureSegment(units, instrument),
            (units, instrument) => new GasLineSegment750(units, instrument),
        };

        protected bool _disposing;

        protected TestService(IUnitsService unitsService, IMercuryInstrument instrumentService, IApplicationService applicationService, INotificationService notificationService, ISignalsService signalsService)
        {
            UnitsService = unitsService;
            InstrumentService = instrumentService;
            ApplicationService = applicationService;
            NotificationService = notificationService;
            Dispatcher = Dispatcher.CurrentDispatcher;
            SegmentSource = SegmentKinds.Select(make => (ISegment)make(unitsService, instrumentService)).ToList();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public Dispatcher Dispatcher { get; }
        public IUnitsService UnitsService { get; }
        public IMercuryInstrument InstrumentService { get; }
        public IApplicationService ApplicationService { get; }
        public INotificationService NotificationService { get; }
        public ITriosPluginDelegate TriosPluginDelegate => ApplicationService.PluginDelegate;
        public IList<ISegment> SegmentSource { get; }
        public ITest Current { get; set; }
        public ITest Running { get; set; }
        public bool IsEditingSegments => Current != null && Current.IsEditing;

        /// <summary>
        /// Gets the top of the host's pan-number range.
        /// </summary>
        public int MaxPanNumber => PanNumberMax;

        public abstract ObservableCollection<ISegment> CurrentSegmentCollection { get; }
        public abstract ObservableCollection<ISegment> RunningSegmentCollection { get; }
        protected abstract int PanNumberMax { get; }

        public abstract void AddSegment(ISegment segment, SegmentCollection collection);
        public abstract ITest CreateTest(MercuryTestStatus status = MercuryTestStatus.Clean);
        protected abstract void UpdateSegments();

        public void CancelEdit(SegmentCollection collection)
        {
            Current?.CancelEdit();
        }

        /// <summary>
        /// A new UI segment of the kind whose instrument segment id matches, else null.
        /// </summary>
        public static Segment GetUiSegmentFromInstrument(IMercurySegment instrumentSegment, IUnitsService unitsService, IMercuryInstrument instrument)
        {
            return SegmentKinds.Select(make => make(unitsService, instrument)).FirstOrDefault(segment => segment.InstrumentItemSegment.Id == instrumentSegment.Id);
        }

        protected void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected void SectionsUpdating()
        {
            RaisePropertyChanged("Sections");
        }

        protected void UpdateGases()
        {
            RaisePropertyChanged("Gases");
        }
    }
}
