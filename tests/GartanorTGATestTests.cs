/*
 * Drives the Gartanor TGA test model through a Host fixture, which exposes the service, plug-in,
 * application, instrument, Cortex node, the current test and its procedure. Each test builds its
 * own Host, so no state carries between tests. A test first changes the host's configuration: user
 * level, instrument type or model, standards, configured procedures or real-time signals. It then
 * acts on host.Current and checks the procedure's segments, the standard chosen, or the procedure
 * sent to the instrument. Procedures sent to the instrument use the stub driver types, so setup
 * sections are read back as TGASetupSectionData and segment layouts are compared by id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CalroVex.InstrumentGartanorTypesTga.Actions.Commands.CORTEX;
using CalroVex.InstrumentSupport;
using CalroVex.InstrumentSupport.TrayAndPans;
using CalroVex.MercuryCommonApplicationService;
using CalroVex.MercuryCommonTestService;
using CalroVex.MercuryCommonTestService.Enums;
using CalroVex.MercuryCommonTestService.Model;
using CalroVex.MercuryDeviceSupport;
using Xunit;

namespace CalroVex.ZenvoTor.Tests
{
    /// <summary>
    /// What the test model does, on the service's current test.
    /// </summary>
    public class GartanorTGATestTests
    {
        /// <summary>
        /// The seven segment types of one Curie cycle. UpdateTestFromStandard expects this cycle
        /// once per user pressure after a DataOnOff and a conditioning segment, so two pressures
        /// give 2 + 7 + 7 = 16 segments.
        /// </summary>
        private static readonly SegmentType[] CurieCycle = { SegmentType.DataOnOff, SegmentType.ElectroMagnet, SegmentType.EquilibrateTP750, SegmentType.ElectroMagnet, SegmentType.IsoThermal, SegmentType.DataOnOff, SegmentType.Ramp };

        /// <summary>
        /// Reads the Value of the third main segment, which is "10" in a new host. Several tests
        /// use a result of "10" to show that an edit was undone or that a clone's change did not
        /// reach the original.
        /// </summary>
        private static string RampValue(Host host) => ((Segment)host.Procedure.Segments[2]).Value;

        [Fact]
        public void IsCurrentViewBuoyancy_CancelsThePendingEdit_AndShowsThePreparation()
        {
            Host host = new Host();
            // The edit is begun and the value changed to "99" before the view switch, so the
            // switch has a pending edit to cancel.
            host.Current.BeginEdit();
            ((Segment)host.Procedure.Segments[2]).Value = "99";

            host.Current.IsCurrentViewBuoyancy = true;

            Assert.False(host.Service.IsEditingSegments);
            // "10" instead of "99" shows that the switch cancelled the edit rather than applying
            // it; the service then shows the preparation list as its current collection.
            Assert.Equal("10", RampValue(host));
            Assert.True(host.Procedure.BuoyancySegmentsAreSelected);
            Assert.Same(host.Procedure.PrepSegments, host.Service.CurrentSegmentCollection);
        }

        [Fact]
        public void UpperLimit_AndMinPanNumber_FollowUserLevelPanAndStandard()
        {
            Host host = new Host();
            GartanorTGATest test = host.Current;
            // Default host: platinum pan at customer-template level gives an upper limit of 1000
            // and a minimum pan number of 1.
            Assert.Equal(1000f, test.UpperLimit);
            Assert.Equal(1, test.MinPanNumber);

            // Ceramic raises the limit to 1100.
            test.SelectedPanType = host.Ceramic;
            Assert.Equal(1100f, test.UpperLimit);

            // Super user raises the limit to 1200 and lowers the minimum pan number to 0.
            host.Application.UserLevel = ApplicationUserLevel.SuperUser;
            Assert.Equal(1200f, test.UpperLimit);
            Assert.Equal(0, test.MinPanNumber);

            host.Application.UserLevel = ApplicationUserLevel.CustomerTemplates;
            // Back at customer templates, a standard at 1100 with a ceramic pan still gives 1200;
            // switching to platinum brings it back to 1000. The limit therefore follows user
            // level, pan material and standard together.
            test.Standard = new MercuryGartanorTemperatureStandard { UserTemperature = 1100 };
            Assert.Equal(1200f, test.UpperLimit);
            test.SelectedPanType = host.Platinum;
            Assert.Equal(1000f, test.UpperLimit);
        }

        [Fact]
        public void SelectedPanType_NewTypeRevalidatesWithANewGuid_SameTypeChangesNothing()
        {
            Host host = new Host();
            Guid guid = host.Current.ProcedureId;
            List<string> changes = new List<string>();
            host.Current.PropertyChanged += (sender, e) => changes.Add(e.PropertyName);

            // Platinum is already selected, so assigning it raises no change and keeps the
            // procedure id.
            host.Current.SelectedPanType = host.Platinum;
            Assert.Empty(changes);
            Assert.Equal(guid, host.Current.ProcedureId);

            // A different pan type raises IsValid and gives the procedure a new id.
            host.Current.SelectedPanType = host.Ceramic;
            Assert.Same(host.Ceramic, host.Current.SelectedPanType);
            Assert.Contains("IsValid", changes);
            Assert.NotEqual(guid, host.Current.ProcedureId);
        }

        [Fact]
        public void CreateInstrumentStandard_MakesKCellTemperatureStandardsOnly()
        {
            Host host = new Host();
            // Only KCELLTEMP yields a standard; HEATCP gives null.
            Assert.IsType<MercuryGartanorTemperatureStandard>(host.Current.NewStandard(MercuryStandardType.KCELLTEMP));
            Assert.Null(host.Current.NewStandard(MercuryStandardType.HEATCP));
        }

        [Fact]
        public void SetStandardList_OnTestTypeChange_KeepsAUserStandard_AndDropsItForOtherTypes()
        {
            Host host = new Host();
            // The plug-in's Curie standard is registered before the user's own one is selected,
            // and a Curie template exists for automated buoyancy.
            host.Plugin.TemperatureStandards.Add(new MercuryGartanorTemperatureStandard { UserName = "Curie", Standard = DefaultStandardsEnum.Curie });
            MercuryGartanorTemperatureStandard mine = new MercuryGartanorTemperatureStandard { UserName = "Mine" };
            host.Current.Standard = mine;
            host.AddCurieTemplate(MercuryProcedureType.GartanorAutomatedBuoyancyTGAProcedureId);

            host.Current.TestType = MercuryProcedureType.GartanorAutomatedBuoyancyTGAProcedureId;
            // The plug-in's standard comes first and the user's is appended after it. The
            // selection stays on the same instance.
            Assert.Equal(new[] { "Curie", "Mine" }, host.Current.StandardList.Select(standard => standard.UserName));
            Assert.Same(mine, host.Current.Standard);

            // A plain TGA test type clears both the list and the selected standard.
            host.Current.TestType = MercuryProcedureType.TGA;
            Assert.Null(host.Current.StandardList);
            Assert.Null(host.Current.Standard);
        }

        /// <summary>
        /// HPTGA selects no default. Q800DSC picks Curie for automated buoyancy and Cell18C for
        /// KCellCalibrationTGAProcedureId. TAWM picks User. Ruby picks Apollo for automated
        /// buoyancy but User for KCGartanorCalibrationTGAProcedureId.
        /// </summary>
        [Theory]
        [InlineData(MercuryInstrumentTypes.HPTGA, MercuryProcedureType.GartanorAutomatedBuoyancyTGAProcedureId, null)]
        [InlineData(MercuryInstrumentTypes.Q800DSC, MercuryProcedureType.GartanorAutomatedBuoyancyTGAProcedureId, DefaultStandardsEnum.Curie)]
        [InlineData(MercuryInstrumentTypes.Q800DSC, MercuryProcedureType.KCellCalibrationTGAProcedureId, DefaultStandardsEnum.Cell18C)]
        [InlineData(MercuryInstrumentTypes.TAWM, MercuryProcedureType.GartanorAutomatedBuoyancyTGAProcedureId, DefaultStandardsEnum.User)]
        [InlineData(MercuryInstrumentTypes.Ruby, MercuryProcedureType.GartanorAutomatedBuoyancyTGAProcedureId, DefaultStandardsEnum.Apollo)]
        [InlineData(MercuryInstrumentTypes.Ruby, MercuryProcedureType.KCGartanorCalibrationTGAProcedureId, DefaultStandardsEnum.User)]
        public void SetStandardList_PicksTheDefaultStandardOfTheInstrumentType(MercuryInstrumentTypes instrumentType, MercuryProcedureType testType, DefaultStandardsEnum? expected)
        {
            Host host = new Host();
            host.Instrument.GetInstrumentType = instrumentType;
            // Every default kind is registered in both the temperature and HeatCp lists, under a T
            // or H prefix, so only the selection logic decides which one is chosen.
            foreach (DefaultStandardsEnum kind in Enum.GetValues(typeof(DefaultStandardsEnum)))
            {
                host.Plugin.TemperatureStandards.Add(new MercuryGartanorTemperatureStandard { UserName = "T" + kind, Standard = kind });
                host.Plugin.HeatCpStandards.Add(new MercuryGartanorTemperatureStandard { UserName = "H" + kind, Standard = kind });
            }
            host.AddCurieTemplate(testType);

            host.Current.TestType = testType;

            Assert.Equal(expected, host.Current.Standard?.Standard);
        }

        /// <summary>
        /// The 3000 model conditions with ConditioningGasLineAndPressure and the 7XX with
        /// ConditioningGasLine750; the rest of the layout is the same.
        /// </summary>
        [Theory]
        [InlineData(InstrumentModels.Gartanor3000, SegmentType.ConditioningGasLineAndPressure)]
        [InlineData(InstrumentModels.Gartanor7XX, SegmentType.ConditioningGasLine750)]
        public void UpdateTestFromStandard_BuildsOneCurieCyclePerUserPressure(InstrumentModels model, SegmentType conditioning)
        {
            Host host = new Host(model);
            MercuryGartanorTemperatureStandard standard = (MercuryGartanorTemperatureStandard)host.Current.NewStandard(MercuryStandardType.KCELLTEMP);
            // Two user pressures, in bar, so two Curie cycles are expected.
            standard.UserPressures.AddRange(new[] { 1.5f, 3f });

            host.Current.Standard = standard;

            IList<ISegment> segments = host.Procedure.Segments;
            Assert.Equal(new[] { SegmentType.DataOnOff, conditioning }.Concat(CurieCycle).Concat(CurieCycle).ToArray(), Host.Types(segments));
            // 1.5 and 3 bar become 150000 and 300000 on the equilibrate segments: 100000 per bar.
            Assert.Equal(new[] { 150000.0, 300000.0 }, segments.OfType<EquilibrateTPSegment750>().Select(segment => segment.DoubleValue));
            // On the 3000 the conditioning segment keeps the first pressure as the text "1.5" in
            // Value3. On the 7XX the 750 gas-line segment has Gas4Enabled set instead.
            if (model == InstrumentModels.Gartanor3000)
                Assert.Equal("1.5", ((Segment)segments[1]).Value3);
            else
                Assert.True(((GasLineSegment750)segments[1]).Gas4Enabled);
        }

        [Fact]
        public void LoadInstrumentProcedureSetupSectionIntoTest_ConvertsBarToPa_AndBackToTheInstrument()
        {
            Host host = new Host();
            TGASetupSectionData setup = (TGASetupSectionData)host.WeightProcedure.SetupSection;
            setup.mGasLine = 2;
            setup.mPressure1 = 2.5f;
            setup.mGas3Enabled750 = true;
            setup.mWaitForWeightStabilization = 0;

            host.Current.LoadInstrumentProcedureSetupSectionIntoTest(host.WeightProcedure, host.Procedure, host.Instrument);

            // 2.5 bar reads in as 250000 Pa. A wait flag of 0 becomes SkipWeightStabilization
            // true, so the flag is inverted between instrument and UI.
            Assert.Equal(250000.0, host.Procedure.InitialPressure.DoubleValue);
            Assert.Equal(2.0, host.Procedure.InitialGasSelection.DoubleValue);
            Assert.True(host.Procedure.InitialGas3Enabled.Enabled);
            Assert.True(host.Procedure.SkipWeightStabilization);

            // Going back, 300000 Pa becomes 3.0 bar. Skip false becomes wait 1, a non-buoyancy
            // test sends 0 for the buoyancy flag, and the pan type is the ceramic just selected.
            host.Procedure.InitialPressure.DoubleValue = 300000;
            host.Procedure.SkipWeightStabilization = false;
            host.Current.SelectedPanType = host.Ceramic;
            TGASetupSectionData sent = (TGASetupSectionData)host.Current.CreateInstrumentProcedureFromUiProcedure(host.Instrument, host.Procedure).SetupSection;

            Assert.Equal(3.0, sent.mPressure1, 5);
            Assert.Equal(new uint[] { 2, 1, 0, (uint)PanKind.Ceramic }, new[] { sent.mGasLine, sent.mWaitForWeightStabilization, sent.mIsBuoyancyTemplateProcedure, sent.mPanType });
            Assert.True(sent.mGas3Enabled750);
        }

        [Fact]
        public void ToInstrument_LaysOutBuoyancyTemplates_AndOtherTypesThroughTheBase()
        {
            Host host = new Host();
            // With the customer-templates standard test list holding only manual buoyancy, the
            // default test still goes out through the base layout of four segments.
            host.Plugin.TestLists[(MercuryCommonPublicInterfaces.MercuryTestMode.Standard, ApplicationUserLevel.CustomerTemplates)] = new List<KeyValuePair<MercuryProcedureType, string>> { new KeyValuePair<MercuryProcedureType, string>(MercuryProcedureType.GartanorManualBuoyancyTGAProcedureId, "Manual buoyancy") };
            Assert.Equal(new uint[] { 196614, 196615, 196610, 196614 }, ((IMercuryProcedure)host.Current.ToInstrument()).Select(segment => segment.Id));

            // Manual buoyancy is configured with a ramp and an isothermal segment.
            host.AddProcedure(MercuryProcedureType.GartanorManualBuoyancyTGAProcedureId, new RampSegment(host.Units, host.Instrument), new IsoThermalSegment(host.Units, host.Instrument));
            host.Current.TestType = MercuryProcedureType.GartanorManualBuoyancyTGAProcedureId;
            IMercuryProcedure manual = (IMercuryProcedure)host.Current.ToInstrument();

            // After the first id comes the prep-end marker 196640. The two-id run that follows
            // appears twice, first closed by the Measure1 marker 196641 and then by the Measure2
            // marker 196642. The repeated copies carry different unique tags.
            Assert.Equal(new uint[] { 196609, 196640, 196610, 196611, 196641, 196610, 196611, 196642 }, manual.Select(segment => segment.Id));
            Assert.NotEqual(((InstrumentItemSegment)manual[2]).UniqueTag, ((InstrumentItemSegment)manual[5]).UniqueTag);
            // Manual buoyancy is sent as a calibration that carries the test's id and a buoyancy
            // flag of 1.
            Assert.True(manual.IsCalibration);
            Assert.Equal(host.Current.ProcedureId, manual.ProcedureGuid);
            Assert.Equal(1u, ((TGASetupSectionData)manual.SetupSection).mIsBuoyancyTemplateProcedure);

            host.AddProcedure(MercuryProcedureType.GartanorAutomatedBuoyancyTGAProcedureId, new RampSegment(host.Units, host.Instrument));
            host.Current.TestType = MercuryProcedureType.GartanorAutomatedBuoyancyTGAProcedureId;
            IMercuryProcedure automated = (IMercuryProcedure)host.Current.ToInstrument();

            // With a single ramp in the configured procedure, the run appears once, followed by
            // Measure1 and Measure3. Automated buoyancy is not a calibration.
            Assert.Equal(new uint[] { 196609, 196640, 196610, 196641, 196643 }, automated.Select(segment => segment.Id));
            Assert.False(automated.IsCalibration);
        }

        [Fact]
        public void ToInstrument_WhileRunning_SendsOnlySignalsWithinTheRealTimeCount()
        {
            Host host = new Host();
            // The configured procedure records signals 1 and 5, while the Cortex reports the
            // real-time list 1, 2, 3.
            host.AddProcedure(MercuryProcedureType.GartanorAutomatedBuoyancyTGAProcedureId, new RampSegment(host.Units, host.Instrument)).SignalSection.AddList(new[] { 1, 5 });
            host.Current.TestType = MercuryProcedureType.GartanorAutomatedBuoyancyTGAProcedureId;
            host.Cortex.RealTimeSignalsStatus.SignalList.AddRange(new[] { 1, 2, 3 });

            // While running, only signal 1 is sent, because 5 is outside what the three-entry
            // real-time list covers. A clean test sends both signals.
            host.Current.Status = MercuryTestStatus.Running;
            Assert.Equal(new[] { 1 }, ((IMercuryProcedure)host.Current.ToInstrument()).SignalSection);

            host.Current.Status = MercuryTestStatus.Clean;
            Assert.Equal(new[] { 1, 5 }, ((IMercuryProcedure)host.Current.ToInstrument()).SignalSection);
        }

        [Fact]
        public void FromInstrumentImpl_ReadsTheLayoutBackIntoPreparationAndMain()
        {
            Host host = new Host();
            host.AddProcedure(MercuryProcedureType.GartanorManualBuoyancyTGAProcedureId, new RampSegment(host.Units, host.Instrument), new IsoThermalSegment(host.Units, host.Instrument));
            host.Current.TestType = MercuryProcedureType.GartanorManualBuoyancyTGAProcedureId;
            // A DataOnOff set to false is appended to the preparation before sending, so the round
            // trip can show that values are kept.
            host.Procedure.PrepSegments.Add(new DataOnOffSegment(host.Units, host.Instrument) { ValueAsBool = false });
            IMercuryProcedure sent = (IMercuryProcedure)host.Current.ToInstrument();
            GartanorTGATest other = (GartanorTGATest)host.Service.CreateTest();

            // A fresh test reads the sent layout back. The prep-end marker splits the preparation
            // from the main list, and neither the repeated run nor the measure markers come back
            // into main.
            other.FromInstrument(sent, host.Instrument);

            GartanorTGAProcedure procedure = (GartanorTGAProcedure)other.Procedure;
            Assert.Equal(MercuryProcedureType.GartanorManualBuoyancyTGAProcedureId, procedure.ProcedureType);
            Assert.Equal(new[] { SegmentType.Goto, SegmentType.DataOnOff }, Host.Types(procedure.PrepSegments));
            Assert.False(((Segment)procedure.PrepSegments[1]).ValueAsBool);
            Assert.Equal(new[] { SegmentType.Ramp, SegmentType.IsoThermal }, Host.Types(procedure.Segments));
        }

        [Fact]
        public void FromInstrumentImpl_WithoutPrepEndMarker_ReadsEverythingIntoMain()
        {
            Host host = new Host();
            host.Procedure.PrepSegments.Add(new IsoThermalSegment(host.Units, host.Instrument));
            // No 196640 marker here, so the whole layout is read as the main list.
            MercuryProcedure procedure = new MercuryProcedure { TemplateType = MercuryProcedureType.GartanorAutomatedBuoyancyTGAProcedureId };
            procedure.Add(new GotoSegment(host.Units, host.Instrument).InstrumentItemSegment);
            procedure.Add(new InstrumentGartanorTypesTga.Segments.GartanorTGAMeasure1Segment());
            procedure.Add(new RampSegment(host.Units, host.Instrument).InstrumentItemSegment);

            host.Current.FromInstrument(procedure, host.Instrument);

            // Goto and Ramp land in main while the Measure1 marker does not. The preparation keeps
            // the two entries it had before the load.
            Assert.Equal(new[] { SegmentType.Goto, SegmentType.Ramp }, Host.Types(host.Procedure.Segments));
            Assert.Equal(2, host.Procedure.PrepSegments.Count);
        }

        [Fact]
        public void Clone_IsAnIndependentCopyWithANewGuid()
        {
            Host host = new Host();
            host.Current.SelectedPanType = host.Ceramic;

            // The clone gets a new id, shares the pan type instance and points its procedure's
            // model checker at itself.
            GartanorTGATest clone = (GartanorTGATest)host.Current.Clone();
            GartanorTGAProcedure procedure = (GartanorTGAProcedure)clone.Procedure;
            ((Segment)procedure.Segments[2]).Value = "77";
            procedure.InitialPressure.DoubleValue = 1;

            Assert.NotEqual(host.Current.ProcedureId, clone.ProcedureId);
            Assert.Same(host.Ceramic, clone.SelectedPanType);
            Assert.Same(clone, procedure.HPTGAModelChecker);
            Assert.Equal(Host.Types(host.Procedure.Segments), Host.Types(procedure.Segments));
            Assert.Equal("10", RampValue(host));
            Assert.Equal(0.0, host.Procedure.InitialPressure.DoubleValue);
            Assert.NotSame(host.Procedure.PrepSegments[0], procedure.PrepSegments[0]);
        }

        [Fact]
        public void Editing_AppliesWhileRunningAndValid_AndCancelRestores()
        {
            Host host = new Host();
            // Edits are applied only while running; the status is set here before editing starts.
            host.Current.Status = MercuryTestStatus.Running;
            List<string> changes = new List<string>();
            host.Current.PropertyChanged += (sender, e) => changes.Add(e.PropertyName);

            host.Current.BeginEdit();
            ((Segment)host.Procedure.Segments[2]).Value = "12";
            // An applied edit raises EditApplied and ends editing.
            host.Current.ApplyEdit();
            Assert.Contains("EditApplied", changes);
            Assert.False(host.Current.IsEditing);

            host.Current.BeginEdit();
            ((Segment)host.Procedure.Segments[2]).Value = "99";
            // Cancel restores the last applied "12", not the original "10".
            host.Current.CancelEdit();
            Assert.Equal("12", RampValue(host));

            changes.Clear();
            host.Current.BeginEdit();
            // Clearing every segment makes the test invalid, and ApplyEdit then raises no
            // EditApplied.
            host.Procedure.ClearSegments();
            host.Current.ApplyEdit();
            Assert.False(host.Current.IsValid);
            Assert.DoesNotContain("EditApplied", changes);
        }

        [Fact]
        public void Dispose_StopsListeningForGasLineChanges()
        {
            Host host = new Host();
            GartanorTGATest test = (GartanorTGATest)host.Service.CreateTest();

            test.Dispose();
            // Assigning the gas-line map raises the Cortex's property change. A disposed test no
            // longer reacts to it, so the first segment's TempMax stays 0.0.
            host.Cortex.GasLineDictionary = new Dictionary<int, int> { { 1, 0 }, { 2, 2 }, { 3, 1 } };

            Assert.Equal(0.0, ((GasAffectedSegment)test.Procedure.Segments[0]).TempMax);
        }

        [Fact]
        public void HostReachedParts_ModelCheckerSamplePanAndValidation()
        {
            Host host = new Host(InstrumentModels.Gartanor7XX);

            // The 7XX model makes the checker report 750 while the default 3000 host does not. The
            // checker is the test itself, the sample pan is a platinum TareablePan, and a new test
            // is valid.
            Assert.True(host.Procedure.HPTGAModelChecker.IsHPTGA750());
            Assert.False(new Host().Procedure.HPTGAModelChecker.IsHPTGA750());
            Assert.Same(host.Current, host.Procedure.HPTGAModelChecker);
            Assert.Equal(PanKind.Platinum, Assert.IsType<TareablePan>(host.Current.SamplePan).PanType);
            Assert.True(host.Current.IsValid);
        }
    }
}
