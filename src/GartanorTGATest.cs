/*
 * Adapts the shared Test model to a Gartanor TGA instrument. It converts in both directions
 * between the UI procedure and the instrument procedure: the setup section of gas, flow, pressure
 * and temperature values, plus the prep and main segment lists with their measure marker segments.
 * It clamps segment temperature, pressure and flow ranges to the gas types configured on each
 * line, and recomputes them when the Cortex node reports a new gas line mapping. It can rebuild
 * the segment list as pressure cycles from a temperature standard. Edit sessions act on the prep
 * segments or the main segments depending on IsCurrentViewBuoyancy. _updateProcedureGuid is saved,
 * cleared and restored around bulk changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows.Threading;
using System.Xml.Serialization;
using CalroVex.CommonComponents.General;
using CalroVex.CommonComponents.General.FastSerialization;
using CalroVex.InstrumentMercury;
using CalroVex.InstrumentMercuryTypes.Statuses;
using CalroVex.InstrumentGartanorTGA.Nodes;
using CalroVex.InstrumentGartanorTypesTga.Actions.Commands.CORTEX;
using CalroVex.InstrumentGartanorTypesTga.Segments;
using CalroVex.InstrumentSupport;
using CalroVex.InstrumentSupport.TrayAndPans;
using CalroVex.MercuryCommonApplicationService;
using CalroVex.MercuryCommonPublicInterfaces;
using CalroVex.MercuryCommonTestService;
using CalroVex.MercuryCommonTestService.Enums;
using CalroVex.MercuryCommonTestService.Model;
using CalroVex.MercuryCommonTestService.Model.Enums;
using CalroVex.MercuryCommonUnitsService;
using CalroVex.MercuryDeviceSupport;

namespace CalroVex.ZenvoTor
{
    public class GartanorTGATest : Test, IGartanorTGATest, IHPTGAModelChecker
    {
        /// <summary>
        /// Backing field for IsCurrentViewBuoyancy; it decides whether edit begin, apply and cancel
        /// act on PrepSegments or on Segments.
        /// </summary>
        private bool _isCurrentViewBuoyancy;

        /// <summary>
        /// Loads the weight TGA procedure from the instrument, then resolves paths and validates
        /// when editable. All of this runs with _updateProcedureGuid false, and the flag is turned
        /// on only before the explicit regeneration call.
        /// </summary>
        public GartanorTGATest(ITestService testService, Dispatcher dispatcher, IUnitsService unitsService, IMercuryInstrument instrumentService, IApplicationService applicationService, MercuryTestStatus status = MercuryTestStatus.Unknown)
            : base(testService, dispatcher, unitsService, instrumentService, applicationService, status)
        {
            // Cleared so that loading from the instrument and validation run with the GUID-update
            // flag off.
            _updateProcedureGuid = false;
            if (instrumentService != null)
            {
                // Fetches the weight TGA procedure using this test's own UpperLimit and
                // LowerLimit, so those properties must already work at this point in construction.
                var proc = instrumentService.GetProcedureOfType(MercuryProcedureType.GartanorWeightTGAProcedureId, UpperLimit, LowerLimit);
                FromInstrument(proc, instrumentService);
            }

            if (!ReadOnly)
            {
                SetResolvedPath();
                ValidateTest();
            }

            // Re-enabled only after loading, so the single regeneration below is the one made on
            // purpose during construction.
            _updateProcedureGuid = true;

            RegenerateProcedureGuidIfAllowed("Constructor");

            // The handler is removed before it is added, so the same test is never subscribed
            // twice to the Cortex node's PropertyChanged event.
            if (InstrumentService != null && InstrumentService.Cortex != null)
            {
                // Removing a handler that was never added has no effect on a .NET event, so this
                // line is harmless on first subscription.
                InstrumentService.Cortex.PropertyChanged -= OnGasLineSelectionChanged;
                InstrumentService.Cortex.PropertyChanged += OnGasLineSelectionChanged;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether or not we're currently viewing the buoyancy segments.
        /// </summary>
        public bool IsCurrentViewBuoyancy
        {
            // Reads the flag without side effects; only the setter changes state.
            get => _isCurrentViewBuoyancy;

            // Switching the view also flips the procedure's BuoyancySegmentsAreSelected, so the
            // procedure and the test agree on which collection is shown.
            set
            {
                // Cancels an open segment edit before switching, so an edit started on one
                // collection is not later applied to or cancelled on the other.
                if (_testService.IsEditingSegments)
                    _testService.CancelEdit(SegmentCollection.Procedure);

                _isCurrentViewBuoyancy = value;
                ((GartanorTGAProcedure)Procedure).BuoyancySegmentsAreSelected = value;

                // Procedure is raised as changed as well, so bindings re-read the procedure whose
                // segment selection just switched.
                RaisePropertyChanged(nameof(Procedure));
                RaisePropertyChanged(nameof(IsCurrentViewBuoyancy));
            }
        }

        /// <summary>
        /// Upper temperature limit, chosen by user level and then capped by the selected pan type.
        /// Example: MaxTemperature 1000 and pan max 1500 gives 1000. If the standard's
        /// UserTemperature is 1150 and the pan max is 1500, the cap is 1200 whatever the user
        /// level.
        /// </summary>
        public override float UpperLimit
        {
            get
            {
                // Starting value; both branches below overwrite it.
                float upperLimit = 0.0f;

                // Users at or below SuperUser in the enum order get the service temperature
                // ceiling instead of the normal one.
                if (ApplicationService.UserLevel <= ApplicationUserLevel.SuperUser)
                    upperLimit = InstrumentService.Limits.MaxServiceTemperature;
                else
                    upperLimit = InstrumentService.Limits.MaxTemperature;

                // Without a selected pan type, only the instrument ceiling applies.
                if (SelectedPanType == null)
                    return upperLimit;

                // When the standard's user temperature is 1100 or more, 1200 replaces the
                // instrument ceiling and is still capped by the pan type. Standard must be a
                // MercuryGartanorTemperatureStandard here or the cast throws.
                if (Standard != null && ((MercuryGartanorTemperatureStandard)Standard).UserTemperature >= 1100.0f)
                    return Math.Min(1200, PanTypeLimitsNames.GetMaxLimit(SelectedPanType.PanType));
                else
                    return Math.Min(upperLimit, PanTypeLimitsNames.GetMaxLimit(SelectedPanType.PanType));
            }
        }

        /// <summary>
        /// Create an Gartanor-TGA-specific standard object.
        /// </summary>
        protected override MercuryStandard CreateInstrumentStandard(MercuryStandardType type)
        {
            // Only KCELLTEMP standards are built here; every other type returns null.
            switch (type)
            {
                case MercuryStandardType.KCELLTEMP:
                    return new MercuryGartanorTemperatureStandard();
                default:
                    return null;
            }
        }

        /// <summary>
        /// Order matters: general segment ranges come first, then the procedure-level min and max,
        /// then the gas-specific tightening, which narrows what the earlier steps set.
        /// </summary>
        public override void ReAdjustProcedureLimits()
        {
            // AllSegments is passed so that both prep and main segments get the generic range
            // adjustment.
            AdjustSegmentRanges(((GartanorTGAProcedure)Procedure).AllSegments);

            Procedure.MinValue = LowerLimit;
            Procedure.MaxValue = UpperLimit;

            if (InstrumentService.Cortex.Model == MercuryInstrumentModels.Gartanor3000)
                AdjustGasAffectedSegmentRanges75();
            else
                AdjustGasAffectedSegmentRanges750();
        }

        /// <summary>
        /// Users at or below SuperUser in the enum order may choose pan number 0; everyone else is
        /// bounded by the instrument's minimum.
        /// </summary>
        public override int MinPanNumber => ApplicationService.UserLevel <= ApplicationUserLevel.SuperUser ? 0 : InstrumentService.MinPanNumber;

        /// <summary>
        /// The pan type comes from the sample pan, matched against the instrument's known pan
        /// types.
        /// </summary>
        public override MercuryPanType SelectedPanType
        {
            get
            {
                // Null sample pan or instrument gives null, as does a pan type missing from
                // PanTypesList because FirstOrDefault returns null.
                if (SamplePan == null)
                    return null;

                if (InstrumentService == null)
                    return null;

                return InstrumentService.PanTypesList.FirstOrDefault(x => x.PanType == SamplePan.PanType);
            }

            // Writes the new type onto the sample pan with GUID updates suspended, then restores
            // the flag and asks for one regeneration.
            set
            {
                Trace.WriteLine("SELECTED PAN TYPE CHANGE WRITTEN IN TRACE MESSAGE");
                Console.WriteLine("SELECTED PAN TYPE CHANGED WRITTEN IN CONSOLE");
                // Setting the type the pan already has does nothing, so no change event,
                // validation or GUID regeneration happens.
                if (value != null && this.SamplePan.PanType == value.PanType)
                    return;

                // don't update the procedure GUID while setting these properties
                bool saveUpdateProcedureGuid = _updateProcedureGuid;
                // Suspends GUID updates so the pan change and validation do not each trigger one;
                // the single regeneration follows the restore.
                _updateProcedureGuid = false;

                // A null value leaves the pan type as it was, but the change event and validation
                // below still run.
                if (value != null)
                    SamplePan.PanType = value.PanType;

                // Raised before ValidateTest so listeners see the new pan type before validation
                // results change.
                RaisePropertyChanged(nameof(SelectedPanType));

                ValidateTest();

                // restore UpdateProcedureGuid
                _updateProcedureGuid = saveUpdateProcedureGuid;
                // Called after the flag is restored, so whether a GUID is generated depends on the
                // caller's original setting.
                RegenerateProcedureGuidIfAllowed();
            }
        }

        /// <summary>
        /// Copies the instrument setup section into the procedure's initial gas settings. The
        /// instrument pressure is multiplied by 100000, so 2 becomes 200000, which
        /// CreateInstrumentProcedureFromUiProcedure divides back by the same factor.
        /// </summary>
        public override void LoadInstrumentProcedureSetupSectionIntoTest(IMercuryProcedure fromProcedureRequest, IProcedure toUiProcedure, IMercuryInstrument instrument)
        {
            // Remembers the caller's flag; it also decides below whether ProcedureId goes through
            // the property or the backing field.
            bool saveUpdateProcedureGuid = _updateProcedureGuid;

            // don't update the procedure GUID while setting these values on the instrument
            _updateProcedureGuid = false;

            // A setup section of another type is skipped, but the procedure GUID is still copied.
            TGASetupSectionData setupSection = fromProcedureRequest.SetupSection as TGASetupSectionData;
            if (setupSection != null)
            {
                GartanorTGAProcedure loadedGartanorGasSettingsObj = (GartanorTGAProcedure)Procedure;

                // The gas line number arrives as an unsigned integer and is stored as a double;
                // readers cast it back to int.
                loadedGartanorGasSettingsObj.InitialGasSelection.DoubleValue = setupSection.mGasLine;
                loadedGartanorGasSettingsObj.InitialGasFlow.DoubleValue = setupSection.mFlow1;
                loadedGartanorGasSettingsObj.InitialPressureRate.DoubleValue = setupSection.mRate1;
                loadedGartanorGasSettingsObj.InitialPressure.DoubleValue = setupSection.mPressure1 * 100000f;
                loadedGartanorGasSettingsObj.InitialTemperature.DoubleValue = setupSection.mTemperature1;
                loadedGartanorGasSettingsObj.InitialGas2Flow.DoubleValue = setupSection.mGas2Flow750;
                loadedGartanorGasSettingsObj.InitialGas2Enabled.Enabled = setupSection.mGas2Enabled750;
                loadedGartanorGasSettingsObj.InitialGas3Flow.DoubleValue = setupSection.mGas3Flow750;
                loadedGartanorGasSettingsObj.InitialGas3Enabled.Enabled = setupSection.mGas3Enabled750;
                loadedGartanorGasSettingsObj.InitialGas4Flow.DoubleValue = setupSection.mGas4Flow750;
                loadedGartanorGasSettingsObj.InitialGas4Enabled.Enabled = setupSection.mGas4Enabled750;
                ((IGartanorTGAProcedure)toUiProcedure).SkipWeightStabilization = setupSection.mWaitForWeightStabilization != 1;
            }

            // if we're loading into the template, update that
            if (saveUpdateProcedureGuid)
                ProcedureId = fromProcedureRequest.ProcedureGuid;
            else
                _procedureId = fromProcedureRequest.ProcedureGuid;

            // Validation runs while the flag is still off, so it cannot regenerate the GUID just
            // copied in.
            ValidateTest();

            // restore UpdateProcedureGuid
            _updateProcedureGuid = saveUpdateProcedureGuid;
        }

        /// <summary>
        /// Builds a set-procedure action and fills its TGA setup section from the procedure's
        /// initial gas settings. This is the inverse of
        /// LoadInstrumentProcedureSetupSectionIntoTest.
        /// </summary>
        public override IMercuryProcedure CreateInstrumentProcedureFromUiProcedure(IMercuryInstrument instrument, IProcedure fromUiProcedure)
        {
            var instr = new TGACmdSetProcedureAction();

            TGASetupSectionData instrSetupData = instr.SetupSection as TGASetupSectionData;

            // If the action's setup section is not TGA data, the action is returned with nothing
            // filled in.
            if (instrSetupData == null)
                return instr;

            // Needs SelectedPanType to be non-null; with no sample pan this dereference throws.
            instrSetupData.mPanType = (uint)SelectedPanType.PanType;
            // Stored inverted: 1 means wait for weight stabilization and 0 means skip, matching
            // the != 1 test used when loading.
            instrSetupData.mWaitForWeightStabilization = ((IGartanorTGAProcedure)Procedure).SkipWeightStabilization ? (uint)0 : (uint)1;

            // Set to 1 only for the manual or automated buoyancy procedure types passed in
            // fromUiProcedure, and 0 otherwise.
            instrSetupData.mIsBuoyancyTemplateProcedure = (fromUiProcedure.ProcedureType == MercuryProcedureType.GartanorManualBuoyancyTGAProcedureId || fromUiProcedure.ProcedureType == MercuryProcedureType.GartanorAutomatedBuoyancyTGAProcedureId) ? (uint)1 : (uint)0;
            instrSetupData.mGasLine = (uint)((IGartanorTGAProcedure)Procedure).InitialGasSelection.DoubleValue;
            instrSetupData.mFlow1 = (float)((IGartanorTGAProcedure)Procedure).InitialGasFlow.DoubleValue;
            instrSetupData.mRate1 = (float)((IGartanorTGAProcedure)Procedure).InitialPressureRate.DoubleValue;
            // Divides by 100000, so an InitialPressure of 200000 is sent as 2.
            instrSetupData.mPressure1 = (float)((IGartanorTGAProcedure)Procedure).InitialPressure.DoubleValue * 1e-05f;
            instrSetupData.mTemperature1 = (float)((IGartanorTGAProcedure)Procedure).InitialTemperature.DoubleValue;
            instrSetupData.mGas2Enabled750 = ((IGartanorTGAProcedure)Procedure).InitialGas2Enabled.Enabled;
            instrSetupData.mGas2Flow750 = (float)((IGartanorTGAProcedure)Procedure).InitialGas2Flow.DoubleValue;
            instrSetupData.mGas3Enabled750 = ((IGartanorTGAProcedure)Procedure).InitialGas3Enabled.Enabled;
            instrSetupData.mGas3Flow750 = (float)((IGartanorTGAProcedure)Procedure).InitialGas3Flow.DoubleValue;
            instrSetupData.mGas4Enabled750 = ((IGartanorTGAProcedure)Procedure).InitialGas4Enabled.Enabled;
            instrSetupData.mGas4Flow750 = (float)((IGartanorTGAProcedure)Procedure).InitialGas4Flow.DoubleValue;

            return instr;
        }

        /// <summary>
        /// Buoyancy templates are flattened in this order: prep segments, a prep-end marker, the
        /// main segments and a Measure1 marker. Manual runs then add a clone of each main segment
        /// and a Measure2 marker; automated runs add a Measure3 marker. Signals and the GUID come
        /// last.
        /// </summary>
        public override IInstrumentItem ToInstrument()
        {
            // If it's not a template, we can just use the base class.
            if (this.TestType != MercuryProcedureType.GartanorAutomatedBuoyancyTGAProcedureId && this.TestType != MercuryProcedureType.GartanorManualBuoyancyTGAProcedureId)
                return base.ToInstrument();

            // The flag is turned off around path resolution so that resolving does not change the
            // GUID, then turned back on.
            _updateProcedureGuid = false;
            SetResolvedPath();
            _updateProcedureGuid = true;

            // _procedure is the backing field behind Procedure, the same object the casts below
            // use.
            IMercuryProcedure returnVal = CreateInstrumentProcedureFromUiProcedure(InstrumentService, _procedure);

            // Counts as a calibration when TestType is one of the standard-mode test types listed
            // for the CustomerTemplates user level.
            returnVal.IsCalibration = TestService.TriosPluginDelegate.GetTestList(MercuryTestMode.Standard, ApplicationUserLevel.CustomerTemplates).Any(x => x.Key == TestType);
            returnVal.TemplateType = TestType;

            // Add the prep segments.

            foreach (Segment segment in ((GartanorTGAProcedure)Procedure).PrepSegments)
                returnVal.Add(segment.InstrumentItemSegment);

            // Marks the boundary between prep and main segments; FromInstrumentImpl finds the
            // boundary again by segment Id.
            returnVal.Add(new GartanorTGAPrepEndSegment());

            foreach (Segment segment in Procedure.Segments)
                returnVal.Add(segment.InstrumentItemSegment);

            returnVal.Add(new GartanorTGAMeasure1Segment());

            // If we're running a manual buoyancy procedure, there needs to be an extra MeasureOne to contain all the post-measurement
            // segments that come from the automated sample measurement template.
            if (this.TestType == MercuryProcedureType.GartanorManualBuoyancyTGAProcedureId)
            {
                // Each clone takes the UniqueTag of a freshly made Measure1 segment, so the
                // duplicates carry new tags instead of those of the originals added above.
                foreach (Segment segment in Procedure.Segments)
                {
                    var measureOneTransition = new GartanorTGAMeasure1Segment();

                    // Cloning keeps the originals untouched, since they are already in returnVal.
                    var clone = (InstrumentItemSegment)segment.InstrumentItemSegment.Clone();
                    clone.UniqueTag = measureOneTransition.UniqueTag;

                    returnVal.Add(clone);
                }

                returnVal.Add(new GartanorTGAMeasure2Segment());
            }
            else
            {
                returnVal.Add(new GartanorTGAMeasure3Segment());
            }

            // A stopped test sends every procedure signal. A paused or running test sends only
            // keys no larger than the live signal count; with 10 live signals, key 10 is kept and
            // key 11 is dropped.
            foreach (KeyValuePair<int, string> signalName in Procedure.Signals)
            {
                if (Status == MercuryTestStatus.Paused || Status == MercuryTestStatus.Running)
                {
                    // Are we in a range where we should add this signal?
                    if ((InstrumentService.Cortex.RealTimeSignalsStatus.Clone() as MercuryRealTimeSignalsStatus).SignalList.Count >= signalName.Key)
                        returnVal.SignalSection.Add(signalName.Key);
                }
                else
                {
                    returnVal.SignalSection.Add(signalName.Key);
                }
            }

            // Set last so the instrument procedure carries the test's current ProcedureId.
            returnVal.ProcedureGuid = ProcedureId;

            return returnVal;
        }

        /// <summary>
        /// Read the instrument procedure and make from it.  Only applies for automated procedures.
        /// </summary>
        public override void FromInstrumentImpl(IMercuryProcedure instrumentProcedure, IMercuryInstrument instrument)
        {
            // Only procedures holding a segment with Id 196640u take the buoyancy path; all others
            // use the base class import.
            var buoyancyProcedure = instrumentProcedure.Any(x => x.Id == 196640u);

            if (!buoyancyProcedure)
            {
                base.FromInstrumentImpl(instrumentProcedure, instrument);
                return;
            }

            // The instrument passed in is preferred, falling back to the test's own service when
            // it is null.
            IMercuryInstrument instService = instrument ?? InstrumentService;

            // Validation stays off while the segment lists are rebuilt, so half-built states are
            // not checked.
            _procedure.ValidateEnabled = false;

            _procedure.ClearSegments();

            ((GartanorTGAProcedure)_procedure).ClearPrepSegments();

            // The procedure takes the test's type, not a type read from the instrument data.
            _procedure.ProcedureType = TestType;

            // Index of the first segment with Id 196640u; it exists because the check above found
            // one.
            int prepEndIndex = instrumentProcedure.IndexOf(instrumentProcedure.FirstOrDefault(
                x => x.Id == 196640u));

            int counter;
            // Every segment before that marker goes into the prep list.
            for (counter = 0; counter < prepEndIndex; counter++)
                AddInstrumentSegmentFromIndex(counter, instrumentProcedure, true);

            // Index of the first segment with Id 196641u, which bounds the main segments.
            int uutMeasureStart = instrumentProcedure.IndexOf(instrumentProcedure.FirstOrDefault(x => x.Id == 196641u));

            // Main segments start right after the first marker, so the marker itself is never
            // imported.
            for (counter = prepEndIndex + 1; counter < uutMeasureStart; counter++)
            {
                // Stops early at the first segment with Id 196642u, so later segments are not
                // imported as main segments.
                if (instrumentProcedure[counter].Id == 196642u)
                    break;

                AddInstrumentSegmentFromIndex(counter, instrumentProcedure, false);
            }

            // Read-only tests keep validation off and skip the remaining-time refresh.
            if (!ReadOnly)
            {
                _procedure.ValidateEnabled = true;
                _procedure.Validate(false);

                // Remaining time is only recomputed for tests that have not run or are in
                // progress.
                if (Status == MercuryTestStatus.NotRun || Status == MercuryTestStatus.Paused || Status == MercuryTestStatus.Running)
                    _procedure.ForceRemainingTimeRefresh();
            }

            // Merges the signals allowed at the current user level into the instrument's signal
            // section before names are looked up.
            instrumentProcedure.SignalSection.AddList(_testService.TriosPluginDelegate.GetUserLevelSignals(ApplicationService.UserLevel));
            // Each signal Id is paired with its display name from the instrument service chosen
            // above.
            Procedure.Signals = instrumentProcedure.SignalSection.Select(signal => new KeyValuePair<int, string>((int)signal, instService.SignalIdToName((int)signal))).ToArray();

            // Runs last, after segments and signals, so validation in that method sees the rebuilt
            // procedure.
            LoadInstrumentProcedureSetupSectionIntoTest(instrumentProcedure, _procedure, instService);
        }

        /// <summary>
        /// Turns one instrument segment into a UI segment and appends it to the prep list or the
        /// main list.
        /// </summary>
        private void AddInstrumentSegmentFromIndex(int index, IMercuryProcedure instrumentProcedure, bool addToPrepList)
        {
            IMercurySegment instrumentSegment = instrumentProcedure[index];

            // Looks up the UI segment matching the instrument segment; an instrument segment with
            // no match is dropped without notice.
            Segment uiSegment = MercuryCommonTestService.Model.TestService.GetUiSegmentFromInstrument(instrumentSegment, UnitsService, InstrumentService);

            // If we found the corresponding UI segment
            if (uiSegment != null)
            {
                // Clone the UI segment (to preserve its specific-type IDs)
                Segment clone = uiSegment.Clone() as Segment;

                // A clone that is not a Segment is also dropped.
                if (clone == null)
                    return;

                // Assign the instrument segment to its instrument representation.
                clone.InstrumentItemSegment = instrumentSegment as InstrumentItemSegment;

                // Which list is used depends only on the caller, not on the segment's type.
                if (addToPrepList)
                    ((GartanorTGAProcedure)_procedure).PrepSegments.Add(clone);
                else
                    _procedure.Segments.Add(clone);
            }
        }

        /// <summary>
        /// Any pan number is accepted for this instrument.
        /// </summary>
        protected override bool PanNumbersValid()
        {
            return true;
        }

        /// <summary>
        /// Copies base state, then deep-clones the other test's procedure, all with GUID updates
        /// suspended.
        /// </summary>
        public override void CopyFrom(object o)
        {
            // The flag is saved so it can be restored once copying is done.
            bool saveUpdateProcedureGuid = _updateProcedureGuid;
            _updateProcedureGuid = false;
            base.CopyFrom(o);

            // o may be some other type, in which case other is null and only the base copy is
            // applied.
            GartanorTGATest other = o as GartanorTGATest;
            CheckParameter.ForAsFailure(other);

            // if this already has a test, clear the pointer in case we get an error cloning our test.
            if (_procedure != null)
                Procedure = null;

            if (other != null)
            {
                // The other test's procedure is cloned, so later edits to either test do not share
                // segment objects.
                Procedure = (GartanorTGAProcedure)((GartanorTGAProcedure)other._procedure).Clone();
                ((GartanorTGAProcedure)Procedure).HPTGAModelChecker = this;
                TestTypeField(other.TestType);
            }

            _updateProcedureGuid = saveUpdateProcedureGuid;
        }

        /// <summary>
        /// Copies everything from this test, then gives the copy a new GUID so the two tests are
        /// told apart.
        /// </summary>
        public override object Clone()
        {
            // Built with Unknown status; CopyFrom then copies whatever base state it carries.
            GartanorTGATest clone = new GartanorTGATest(this._testService, _dispatcher, UnitsService, InstrumentService, ApplicationService, MercuryTestStatus.Unknown);
            clone.CopyFrom(this);
            clone.ProcedureId = Guid.NewGuid();
            return clone;
        }

        /// <summary>
        /// Sets the standard list based on the current type of test.
        /// </summary>
        protected override void SetStandardList(bool refreshTemplate = true)
        {
            // True only for the KCell calibration types; it switches the default choice below to
            // the Cell18C standard.
            bool defaultToUser = false;
            switch (this.TestType)
            {
                case MercuryProcedureType.AutoMassAdjustBlanks:
                case MercuryProcedureType.AutoMassAdjustStandards:
                case MercuryProcedureType.CelMassAdjustBlanks:
                case MercuryProcedureType.CelMassAdjustStandards:
                    _standardList = new List<MercuryStandard>(_testService.TriosPluginDelegate.TemperatureStandardList);
                    break;

                case MercuryProcedureType.KCellCalibrationTGAProcedureId:
                case MercuryProcedureType.KCGartanorCalibrationTGAProcedureId:
                    _standardList = new List<MercuryStandard>(_testService.TriosPluginDelegate.HeatCpStandardsList);
                    defaultToUser = true;
                    break;

                case MercuryProcedureType.GartanorManualBuoyancyTGAProcedureId:
                case MercuryProcedureType.GartanorAutomatedBuoyancyTGAProcedureId:
                case MercuryProcedureType.GartanorWeightTGAProcedureId:
                    _standardList = new List<MercuryStandard>(_testService.TriosPluginDelegate.TemperatureStandardList);
                    break;

                // Unlisted test types have no standards, so the list and the standard are both
                // cleared.
                default:
                    _standardList = null;
                    _standard = null;
                    break;
            }

            // A standard the list lacks is added, keeping a user's custom standard.
            if (_standard != null)
            {
                if (_standardList != null)
                {
                    // Matching is by UserName, not by reference, because the list holds new
                    // copies.
                    int index = _standardList.FindIndex(item => item.UserName == this.Standard.UserName);

                    if (index < 0)
                    {
                        _standardList.Add(_standard);
                        RaisePropertyChanged(nameof(StandardList));
                    }

                    index = _standardList.FindIndex(item => item.UserName == this.Standard.UserName);
                    // The list's own instance replaces the old standard. Since the standard was
                    // added above if missing, the fallback to the first entry is only for a lookup
                    // that still fails.
                    StandardField(index >= 0 ? _standardList[index] : _standardList[0]);
                }
            }
            else
            {
                // With no standard set, the default depends on the instrument type; types not
                // listed keep no standard.
                if (_standardList != null)
                {
                    switch (InstrumentService.GetInstrumentType)
                    {
                        case MercuryInstrumentTypes.TAWM:
                            Standard = defaultToUser ? StandardList.FirstOrDefault(x => x.Standard == DefaultStandardsEnum.Cell18C) : StandardList.FirstOrDefault(x => x.Standard == DefaultStandardsEnum.User);
                            break;
                        case MercuryInstrumentTypes.Q800DSC:
                        case MercuryInstrumentTypes.Discovery:
                            Standard = defaultToUser ? StandardList.FirstOrDefault(x => x.Standard == DefaultStandardsEnum.Cell18C) : StandardList.FirstOrDefault(x => x.Standard == DefaultStandardsEnum.Curie);
                            break;
                        case MercuryInstrumentTypes.Q800TMA:
                            Standard = defaultToUser ? StandardList.FirstOrDefault(x => x.Standard == DefaultStandardsEnum.Cell18C) : StandardList.FirstOrDefault(x => x.Standard == DefaultStandardsEnum.Zinc);
                            break;
                        case MercuryInstrumentTypes.Ruby:
                            // On Ruby instruments, the two calibration types listed take the User
                            // standard and all other types take Apollo.
                            if (this.TestType == MercuryProcedureType.KCGartanorCalibrationTGAProcedureId || this.TestType == MercuryProcedureType.KCalCalibrationTGAProcedureId)
                                Standard = StandardList.FirstOrDefault(x => x.Standard == DefaultStandardsEnum.User);
                            else
                                Standard = StandardList.FirstOrDefault(x => x.Standard == DefaultStandardsEnum.Apollo);
                            break;
                        default:
                            break;
                    } // switch
                }
            }

            // Both properties are raised in every branch, so views refresh even when nothing
            // changed.
            RaisePropertyChanged(nameof(StandardList));
            RaisePropertyChanged(nameof(Standard));

            // The template is recalculated only when the caller asks, so callers can set several
            // things and recalculate once.
            if (refreshTemplate)
                RecalculateTemplate();
        }

        /// <summary>
        /// Rebuilds the segments as an opening conditioning block followed by one pressure cycle
        /// for each of the standard's user pressures. Example: on a 3000 with UserPressures {1, 5},
        /// the result is 2 opening segments plus 2 cycles of 7, so 16 segments.
        /// </summary>
        protected override void UpdateTestFromStandard()
        {
            // do the actual standard update
            base.UpdateTestFromStandard();

            // The first ramp and the first EquilibrateTP750 segment are cloned before the list is
            // cleared, so they survive as templates for every cycle.
            RampSegment rampToClone = (RampSegment)Procedure.Segments.FirstOrDefault(x => x.Type == SegmentType.Ramp).Clone();
            EquilibrateTPSegment750 equilToClone = (EquilibrateTPSegment750)Procedure.Segments.FirstOrDefault(x => x.Type == SegmentType.EquilibrateTP750).Clone();

            // The model here comes from the application's plugin delegate, not from the Cortex
            // node used elsewhere.
            if (this.ApplicationService.PluginDelegate.Model == InstrumentModels.Gartanor3000)
            {
                // The conditioning segment's gas line and flow values are copied before the list
                // is cleared.
                GasLineAndPressureSegment conditioningSegment = (GasLineAndPressureSegment)Procedure.Segments.FirstOrDefault(x => x.Type == SegmentType.ConditioningGasLineAndPressure).Clone();

                Procedure.ClearSegments();

                Procedure.Segments.Add(new DataOnOffSegment(UnitsService, InstrumentService) { ValueAsBool = false });

                // The pressure value is the first user pressure as text, or "2" when the standard
                // lists none.
                Procedure.Segments.Add(new GasLineAndPressureSegment(UnitsService, InstrumentService) { Value = conditioningSegment.Value, Value2 = conditioningSegment.Value2, Value3 = ((MercuryGartanorTemperatureStandard)Standard).UserPressures.Count > 0 ? ((MercuryGartanorTemperatureStandard)Standard).UserPressures[0].ToString() : "2" });
            }
            else if (this.ApplicationService.PluginDelegate.Model == InstrumentModels.Gartanor7XX)
            {
                // On 7XX models the conditioning segment is a four-line GasLineSegment750; its
                // Value3 and gas enable flags carry over.
                GasLineSegment750 conditioningSegment = (GasLineSegment750)Procedure.Segments.FirstOrDefault(x => x.Type == SegmentType.ConditioningGasLine750).Clone();

                Procedure.ClearSegments();

                Procedure.Segments.Add(new DataOnOffSegment(UnitsService, InstrumentService) { ValueAsBool = false });

                Procedure.Segments.Add(new GasLineSegment750(UnitsService, InstrumentService) { Value3 = conditioningSegment.Value3, Gas2Enabled = conditioningSegment.Gas2Enabled, Gas3Enabled = conditioningSegment.Gas3Enabled, Gas4Enabled = conditioningSegment.Gas4Enabled });
            }

            // make a new cycle segment of each pressure point.
            foreach (float pressure in ((MercuryGartanorTemperatureStandard)Standard).UserPressures)
            {
                AddCurieProcedureCycle(pressure, rampToClone, equilToClone);
            }
            // The template clones are disposed after the loop because no cycle keeps them; each
            // cycle copies their values.
            rampToClone.Dispose();
            equilToClone.Dispose();
        }

        /// <summary>
        /// Adds a Curie procedure measurement to the UI-level segments.
        /// </summary>
        private void AddCurieProcedureCycle(float newPressure, RampSegment rampToClone, EquilibrateTPSegment750 equilToClone)
        {
            // PE on
            Procedure.Segments.Add(new DataOnOffSegment(UnitsService, InstrumentService) { ValueAsBool = false });

            // turn electromagnet off
            Procedure.Segments.Add(new ElectroMagnetSegment(UnitsService, InstrumentService) { ValueAsBool = false, Value2 = "0" });

            // change pressure to the new one
            EquilibrateTPSegment750 pressureSegment = new EquilibrateTPSegment750(UnitsService, InstrumentService) { Value = equilToClone.Value };
            // The pressure is scaled by 100000, so 5 becomes 500000, matching the factor used for
            // InitialPressure.
            pressureSegment.SetDoubleValue(newPressure * 100000d);
            // The equilibrate template only supplies Value; the scaled pressure is set through
            // SetDoubleValue.
            Procedure.Segments.Add(pressureSegment);

            // turn electromagnet on
            Procedure.Segments.Add(new ElectroMagnetSegment(UnitsService, InstrumentService) { ValueAsBool = true, Value2 = "100" });

            // wait for isothermal and stabilize
            Procedure.Segments.Add(new IsoThermalSegment(UnitsService, InstrumentService) { Value = "1" });

            // reset the weight
            Procedure.Segments.Add(new DataOnOffSegment(UnitsService, InstrumentService) { ValueAsBool = true });

            // the old cycle segment
            Procedure.Segments.Add(new RampSegment(UnitsService, InstrumentService) { Value = rampToClone.Value, Value2 = rampToClone.Value2 });
        }

        /// <summary>
        /// Keeps the base class behaviour unchanged.
        /// </summary>
        protected override List<KeyValuePair<int, string>> AdjustSignalsForNormalUser(List<KeyValuePair<int, string>> signalsToSet)
        {
            return base.AdjustSignalsForNormalUser(signalsToSet);
        }

        /// <summary>
        /// This test type is never blocked; the reason is always empty.
        /// </summary>
        protected override bool CanRunTestType(out string reason)
        {
            reason = string.Empty;
            return true;
        }

        /// <summary>
        /// Ends editing on the collection in view, drops the backup, validates, and for a valid
        /// running test announces the change and refreshes statuses and remaining time.
        /// </summary>
        public override void ApplyEdit()
        {
            ObservableCollection<ISegment> updatedSegments;

            // Must match the collection chosen in BeginEdit, which is why the view setter cancels
            // edits before switching.
            if (IsCurrentViewBuoyancy)
                updatedSegments = ((GartanorTGAProcedure)Procedure).PrepSegments;
            else
                updatedSegments = Procedure.Segments;

            for (int i = 0; i < updatedSegments.Count; i++)
                ((IEditableObject)updatedSegments[i]).EndEdit();

            IsEditing = false;
            // The backup is dropped, so a CancelEdit after this cannot roll back.
            _procedureBackup = null;
            ValidateTest();

            try
            {
                // "EditApplied" is raised only for a valid running test, followed by status
                // re-evaluation and a remaining-time refresh.
                if (IsRunning && IsValid)
                {
                    // ReSharper disable once ExplicitCallerInfoArgument
                    RaisePropertyChanged("EditApplied");
                    Procedure.ReEvaluateStatuses();
                    Procedure.ForceRemainingTimeRefresh();
                }
            }
            catch (Exception)
            {
                // Eat the exception.
            }
        }

        /// <summary>
        /// Cancels editing on the segments in view, then restores the whole procedure from the
        /// backup taken in BeginEdit, if there is one.
        /// </summary>
        public override void CancelEdit()
        {
            // Without a procedure there is nothing to cancel, so IsEditing is left unchanged.
            if (Procedure == null)
                return;

            ObservableCollection<ISegment> updatedSegments;

            if (IsCurrentViewBuoyancy)
                updatedSegments = ((GartanorTGAProcedure)Procedure).PrepSegments;
            else
                updatedSegments = Procedure.Segments;

            try
            {
                if (updatedSegments != null)
                    for (int i = 0; i < updatedSegments.Count; i++)
                        ((IEditableObject)updatedSegments[i]).CancelEdit();
            }
            catch (Exception)
            {
                // Eat the exception.
            }

            // Restoring the backup replaces the whole procedure, prep and main segments alike, not
            // just the collection in view.
            if (_procedureBackup != null)
                Procedure = _procedureBackup;

            IsEditing = false;

            _procedureBackup = null;

            // A running test re-evaluates statuses against whichever procedure is current after
            // the restore.
            if (IsRunning)
            {
                if (_procedure != null)
                    _procedure.ReEvaluateStatuses();
            }
        }

        /// <summary>
        /// Stores a deep copy of the procedure as the backup and marks the test as editing.
        /// </summary>
        public override void BeginEdit(bool preserveUniqueTags = false)
        {
            IProcedure procedureClone;

            try
            {
                // The backup is cloned from a clone, so it shares no segment objects with the live
                // procedure.
                procedureClone = (GartanorTGAProcedure)((ICloneable)_procedure).Clone();
                _procedureBackup = (GartanorTGAProcedure)((ICloneable)procedureClone).Clone();
            }
            catch (Exception e)
            {
                // If cloning fails, _procedureBackup keeps its earlier value.
                Debug.WriteLine("Caught exception trying to clone procedure: " + e.Message);
            }

            ObservableCollection<ISegment> updatedSegments, oldSegments;
            // Picks the live and backup collections for the view in use; both are indexed together
            // below, so they must have the same length.
            if (IsCurrentViewBuoyancy)
            {
                updatedSegments = ((GartanorTGAProcedure)Procedure).PrepSegments;
                oldSegments = ((GartanorTGAProcedure)_procedureBackup).PrepSegments;
            }
            else
            {
                updatedSegments = Procedure.Segments;
                oldSegments = _procedureBackup.Segments;
            }

            // The loop runs only when preserveUniqueTags is true. It then starts editing each
            // segment and copies the live UniqueTag onto the matching backup segment, so a
            // restored backup keeps the live tags.
            for (int i = 0; preserveUniqueTags && (i < updatedSegments.Count); i++)
            {
                ((IEditableObject)updatedSegments[i]).BeginEdit();
                oldSegments[i].InstrumentItemSegment.UniqueTag = updatedSegments[i].InstrumentItemSegment.UniqueTag;
            }

            // Set after the backup exists, so ApplyEdit or CancelEdit always finds the state they
            // expect.
            IsEditing = true;

            if (IsRunning)
                _procedure.ReEvaluateStatuses();
        }

        /// <summary>
        /// Unsubscribes from the Cortex node after the base dispose, so a disposed test stops
        /// reacting to gas line changes.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();

            if (InstrumentService != null && InstrumentService.Cortex != null)
                InstrumentService.Cortex.PropertyChanged -= OnGasLineSelectionChanged;
        }

        /// <summary>
        /// The new procedure is given this test, so it belongs to this test's instance.
        /// </summary>
        public override IProcedure CreateDerivedProcedure()
        {
            // Set the procedure itself
            return new GartanorTGAProcedure(UnitsService, InstrumentService, TestService.NotificationService, this);
        }

        protected override IThermalPan CreateSamplePanObject()
        {
            // The default pan uses the instrument's default pan type at the top sensor position.
            return new TareablePan(0, InstrumentService.GetDefaultPanType().PanType, MercurySensorLocation.TopPosition);
        }

        /// <summary>
        /// Reacts only to GasLineDictionary changes, recomputing the gas-dependent ranges and
        /// validating again.
        /// </summary>
        private void OnGasLineSelectionChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(TGACortexNode.GasLineDictionary))
                return;

            // Events can arrive before a procedure exists or after it is cleared in CopyFrom.
            if (Procedure == null)
                return;

            if (InstrumentService.Cortex.Model == MercuryInstrumentModels.Gartanor3000)
            {
                AdjustGasAffectedSegmentRanges75();
            }
            else
            {
                AdjustGasAffectedSegmentRanges750();
            }

            // Validation follows the range change so values now outside the new limits are
            // reported.
            ValidateTest();
        }

        /// <summary>
        /// Three-line range adjustment. Prep segments are conditioned by the room gas line, main
        /// segments by the selected initial line. The initial pressure, flow and temperature ranges
        /// come from the gas type on the selected line.
        /// </summary>
        private void AdjustGasAffectedSegmentRanges75()
        {
            Dictionary<int, int> gasLineDictionary = (InstrumentService.Cortex as TGACortexNode).GasLineDictionary;
            List<GartanorGasTypeRecord> gasTypes = (InstrumentService.Cortex as TGACortexNode).GasTypeRecords;
            StandbyConditions standbyConditions = (InstrumentService.Cortex as TGACortexNode).StandbyConditions;

            // Without any one of these from the Cortex node, no ranges change.
            if (gasLineDictionary == null || gasTypes == null || standbyConditions == null)
                return;

            // We will assume there is always three lines, whether they are used or not.

            GartanorGasTypeRecord[] gasConfiguration = new GartanorGasTypeRecord[gasLineDictionary.Count];

            foreach (int lineNumber in gasLineDictionary.Keys)
            {
                gasConfiguration[lineNumber - 1] = gasTypes[gasLineDictionary[lineNumber]];
            }

            GartanorGasTypeRecord conditioningLine;
            // Weight procedures have one segment list, conditioned by the standby gas line.
            if (Procedure.ProcedureType == MercuryProcedureType.GartanorWeightTGAProcedureId)
            {
                AdjustGasAffectedSegmentRangesHelper75(((GartanorTGAProcedure)Procedure).Segments,
                        conditioningGasLine: standbyConditions.GasLine,
                        gasConfiguration: gasConfiguration);
            }
            else if (Procedure.ProcedureType == MercuryProcedureType.GartanorManualBuoyancyTGAProcedureId || Procedure.ProcedureType == MercuryProcedureType.GartanorAutomatedBuoyancyTGAProcedureId)
            {
                AdjustGasAffectedSegmentRangesHelper75(((GartanorTGAProcedure)Procedure).PrepSegments,
                        conditioningGasLine: standbyConditions.RoomGasLine,
                        gasConfiguration: gasConfiguration);

                // The selected line number is stored as a double; 2.0 picks gasConfiguration[1].
                int selectedGasLine = (int)((GartanorTGAProcedure)Procedure).InitialGasSelection.DoubleValue;
                // Needs an initial gas selection of 1 or more and within the array length.
                conditioningLine = gasConfiguration[selectedGasLine - 1];

                ((GartanorTGAProcedure)Procedure).InitialPressure.MinValue = conditioningLine.PressureMin;
                ((GartanorTGAProcedure)Procedure).InitialPressure.MaxValue = conditioningLine.PressureMax;
                ((GartanorTGAProcedure)Procedure).InitialGasFlow.MinValue = conditioningLine.FlowMin;
                ((GartanorTGAProcedure)Procedure).InitialGasFlow.MaxValue = conditioningLine.FlowMax;
                ((GartanorTGAProcedure)Procedure).InitialTemperature.MinValue = conditioningLine.TempMin;
                ((GartanorTGAProcedure)Procedure).InitialTemperature.MaxValue = conditioningLine.TempMax;

                AdjustGasAffectedSegmentRangesHelper75(((GartanorTGAProcedure)Procedure).Segments,
                        conditioningGasLine: selectedGasLine,
                        gasConfiguration: gasConfiguration);
            }
        }

        /// <summary>
        /// Four-line range adjustment. The limits for the conditioning flows come from whichever
        /// gases 2 to 4 are enabled in the standby or room conditions. For buoyancy tests the main
        /// segments use the gases enabled in the procedure's initial settings instead.
        /// </summary>
        private void AdjustGasAffectedSegmentRanges750()
        {
            Dictionary<int, int> gasLineDictionary = (InstrumentService.Cortex as TGACortexNode).GasLineDictionary;
            List<GartanorGasTypeRecord> gasTypes = (InstrumentService.Cortex as TGACortexNode).GasTypeRecords;
            Conditions750 roomConditions = (InstrumentService.Cortex as TGACortexNode).RoomConditions750;
            Conditions750 standbyConditions = (InstrumentService.Cortex as TGACortexNode).StandbyConditions750;

            // Without any one of these from the Cortex node, no ranges change.
            if (gasLineDictionary == null || gasTypes == null || roomConditions == null || standbyConditions == null)
                return;

            // We will assume there are always four lines, whether they are used or not.

            GartanorGasTypeRecord[] gasConfiguration = new GartanorGasTypeRecord[gasLineDictionary.Count];

            foreach (int lineNumber in gasLineDictionary.Keys)
            {
                gasConfiguration[lineNumber - 1] = gasTypes[gasLineDictionary[lineNumber]];
            }

            List<int> enabledGases = new List<int>();
            // Non-buoyancy procedures use the standby conditions for their main segments.
            if (Procedure.ProcedureType != MercuryProcedureType.GartanorManualBuoyancyTGAProcedureId && Procedure.ProcedureType != MercuryProcedureType.GartanorAutomatedBuoyancyTGAProcedureId)
            {
                if (standbyConditions.Flow2Enabled)
                    enabledGases.Add(2);
                if (standbyConditions.Flow3Enabled)
                    enabledGases.Add(3);
                if (standbyConditions.Flow4Enabled)
                    enabledGases.Add(4);

                AdjustGasAffectedSegmentRangesHelper750(((GartanorTGAProcedure)Procedure).Segments, conditioningGasLines: enabledGases, gasConfiguration: gasConfiguration);
            }
            else
            {
                // For buoyancy procedures, prep segments follow the room conditions.
                enabledGases.Clear();
                if (roomConditions.Flow2Enabled)
                    enabledGases.Add(2);
                if (roomConditions.Flow3Enabled)
                    enabledGases.Add(3);
                if (roomConditions.Flow4Enabled)
                    enabledGases.Add(4);

                AdjustGasAffectedSegmentRangesHelper750(((GartanorTGAProcedure)Procedure).PrepSegments, conditioningGasLines: enabledGases, gasConfiguration: gasConfiguration);

                ((GartanorTGAProcedure)Procedure).InitialGas2Flow.MinValue = gasConfiguration[1].FlowMin;
                ((GartanorTGAProcedure)Procedure).InitialGas2Flow.MaxValue = gasConfiguration[1].FlowMax;
                ((GartanorTGAProcedure)Procedure).InitialGas3Flow.MinValue = gasConfiguration[2].FlowMin;
                ((GartanorTGAProcedure)Procedure).InitialGas3Flow.MaxValue = gasConfiguration[2].FlowMax;
                ((GartanorTGAProcedure)Procedure).InitialGas4Flow.MinValue = gasConfiguration[3].FlowMin;
                ((GartanorTGAProcedure)Procedure).InitialGas4Flow.MaxValue = gasConfiguration[3].FlowMax;

                // The list is rebuilt from the initial gas flags, so main segments follow the
                // procedure's own gas choice, not the room conditions.
                enabledGases.Clear();
                if (((GartanorTGAProcedure)Procedure).InitialGas2Enabled != null && ((GartanorTGAProcedure)Procedure).InitialGas2Enabled.Enabled)
                    enabledGases.Add(2);
                if (((GartanorTGAProcedure)Procedure).InitialGas3Enabled != null && ((GartanorTGAProcedure)Procedure).InitialGas3Enabled.Enabled)
                    enabledGases.Add(3);
                if (((GartanorTGAProcedure)Procedure).InitialGas4Enabled != null && ((GartanorTGAProcedure)Procedure).InitialGas4Enabled.Enabled)
                    enabledGases.Add(4);

                AdjustGasAffectedSegmentRangesHelper750(((GartanorTGAProcedure)Procedure).Segments, conditioningGasLines: enabledGases, gasConfiguration: gasConfiguration);
            }
        }

        private void AdjustGasAffectedSegmentRangesHelper75(ObservableCollection<ISegment> segments, int conditioningGasLine, GartanorGasTypeRecord[] gasConfiguration)
        {
            // Needs exactly three lines, matching the three-line model.
            if (gasConfiguration == null || gasConfiguration.Length != 3 || segments == null)
                return;

            double tempMin = 0.0, tempMax = 0.0, pressureMin = 0.0, pressureMax = 0.0, flowMin = 0.0, flowMax = 0.0;

            ResetLimits(ref tempMin, ref tempMax, ref pressureMin, ref pressureMax, ref flowMin, ref flowMax);
            // Line numbers outside 1 to 3 leave the plain instrument limits in place.
            if (conditioningGasLine > 0 && conditioningGasLine < 4)
                UpdateLimits(gasConfiguration[conditioningGasLine - 1], ref tempMin, ref tempMax, ref pressureMin, ref pressureMax, ref flowMin, ref flowMax);

            foreach (ISegment segment in segments)
            {
                // Segments whose type is not in SegmentSource keep their current limits.
                if (segment != null && segment is IGasAffectedSegment && ((ITestSupport)TestService).SegmentSource.FirstOrDefault(x => x.Type == segment.Type) != null)
                {
                    // Assume we're using the first gas line; then if it's the ConditioningGasLineAndPressure we will 
                    // change the gas line specifically.
                    if (segment is GasLineAndPressureSegment)
                    {
                        GasLineAndPressureSegment gasAndPressureSegment = segment as GasLineAndPressureSegment;
                        ResetLimits(ref tempMin, ref tempMax, ref pressureMin, ref pressureMax, ref flowMin, ref flowMax);
                        // The segment's own gas line replaces the conditioning line, so its
                        // DoubleValue must be 1 to 3.
                        UpdateLimits(gasConfiguration[(int)gasAndPressureSegment.DoubleValue - 1], ref tempMin, ref tempMax, ref pressureMin, ref pressureMax, ref flowMin, ref flowMax);
                    }

                    (segment as IGasAffectedSegment).UpdateLimits(tempMax, tempMin, pressureMax, pressureMin, flowMax, flowMin);
                }
            }
        }

        /// <summary>
        /// Intersects the limits of each conditioning line from 2 to 4, then applies them to
        /// segments. A GasLineSegment750 resets them to its own enabled gases, and segments after
        /// it inherit those limits.
        /// </summary>
        private void AdjustGasAffectedSegmentRangesHelper750(ObservableCollection<ISegment> segments, List<int> conditioningGasLines, GartanorGasTypeRecord[] gasConfiguration)
        {
            // Needs exactly four lines and a non-null gas list.
            if (gasConfiguration == null || gasConfiguration.Length != 4 || segments == null || conditioningGasLines == null)
                return;

            double tempMin = 0.0, tempMax = 0.0, pressureMin = 0.0, pressureMax = 0.0, flowMin = 0.0, flowMax = 0.0;

            ResetLimits(ref tempMin, ref tempMax, ref pressureMin, ref pressureMax, ref flowMin, ref flowMax);
            // An empty list leaves the plain instrument limits in place.
            foreach (int gasLine in conditioningGasLines)
            {
                if (gasLine > 1 && gasLine < 5)
                {
                    UpdateLimits(gasConfiguration[gasLine - 1], ref tempMin, ref tempMax, ref pressureMin, ref pressureMax, ref flowMin, ref flowMax);
                }
            }

            foreach (ISegment segment in segments)
            {
                if (segment != null && segment is IGasAffectedSegment && ((ITestSupport)TestService).SegmentSource.FirstOrDefault(x => x.Type == segment.Type) != null)
                {
                    // We'll assume we're not dealing with the conditioning gas since that gets set earlier on, when it comes to the running flows
                    if (segment is GasLineSegment750)
                    {
                        GasLineSegment750 gasSegment = segment as GasLineSegment750;
                        ResetLimits(ref tempMin, ref tempMax, ref pressureMin, ref pressureMax, ref flowMin, ref flowMax);
                        // With no gas enabled on this segment, the plain instrument limits apply
                        // to it and to the segments after it.
                        if (gasSegment.Gas2Enabled)
                        {
                            UpdateLimits(gasConfiguration[1], ref tempMin, ref tempMax, ref pressureMin, ref pressureMax, ref flowMin,
                                ref flowMax);
                        }

                        if (gasSegment.Gas3Enabled)
                        {
                            UpdateLimits(gasConfiguration[2], ref tempMin, ref tempMax, ref pressureMin, ref pressureMax, ref flowMin,
                                ref flowMax);
                        }

                        if (gasSegment.Gas4Enabled)
                        {
                            UpdateLimits(gasConfiguration[3], ref tempMin, ref tempMax, ref pressureMin, ref pressureMax, ref flowMin,
                                ref flowMax);
                        }

                        // The segment gets each line's chemical behaviour and flow range, whether
                        // or not that gas is enabled.
                        gasSegment.updateGases(gasConfiguration[1].ChemicalBehavior, gasConfiguration[1].FlowMin,
                            gasConfiguration[1].FlowMax, gasConfiguration[2].ChemicalBehavior, gasConfiguration[2].FlowMin,
                            gasConfiguration[2].FlowMax, gasConfiguration[3].ChemicalBehavior, gasConfiguration[3].FlowMin,
                            gasConfiguration[3].FlowMax);
                    }

                    (segment as IGasAffectedSegment).UpdateLimits(tempMax, tempMin, pressureMax, pressureMin, flowMax, flowMin);
                }
            }
        }

        /// <summary>
        /// Narrows the running range to its overlap with this gas. Example: temperature 0 to 1000
        /// and a gas allowing 20 to 800 gives 20 to 800; a second gas allowing 50 to 1200 then
        /// gives 50 to 800. Ranges that do not overlap end with the min above the max.
        /// </summary>
        private void UpdateLimits(GartanorGasTypeRecord gas, ref double tempMin, ref double tempMax, ref double pressureMin, ref double pressureMax, ref double flowMin, ref double flowMax)
        {
            tempMin = Math.Max(tempMin, gas.TempMin);
            tempMax = Math.Min(tempMax, gas.TempMax);

            pressureMin = Math.Max(pressureMin, gas.PressureMin);
            pressureMax = Math.Min(pressureMax, gas.PressureMax);

            flowMin = Math.Max(flowMin, gas.FlowMin);
            flowMax = Math.Min(flowMax, gas.FlowMax);
        }

        /// <summary>
        /// Starts from the instrument's full limits, with pressure scaled by 100000 to match the
        /// segment pressure values; a MaxPressure of 2 gives 200000.
        /// </summary>
        private void ResetLimits(ref double tempMin, ref double tempMax, ref double pressureMin, ref double pressureMax, ref double flowMin, ref double flowMax)
        {
            tempMin = InstrumentService.Limits.MinTemperature;
            tempMax = InstrumentService.Limits.MaxTemperature;

            pressureMin = InstrumentService.Limits.MinPressure * 100000f;
            pressureMax = InstrumentService.Limits.MaxPressure * 100000f;

            flowMin = InstrumentService.Limits.MinFlow;
            flowMax = InstrumentService.Limits.MaxFlow;
        }

        #region IHPTGAModelChecker Members

        /// <summary>
        /// True only when the application's plugin model is Gartanor7XX; the Cortex node's model is
        /// not consulted.
        /// </summary>
        public bool IsHPTGA750()
        {
            return ApplicationService.PluginDelegate.Model == InstrumentModels.Gartanor7XX;
        }

        #endregion
    }
}
