/*
 * Exercises the ZenvoTor service through a Host. The checks cover the start queued on the
 * dispatcher, test creation from the weight template, the current and running segment views, and
 * adding segments. Tests that inspect the start build the Host with runDispatcher false, so that
 * they can prepare the running test before the queued start runs.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using CalroVex.InstrumentSupport;
using CalroVex.MercuryCommonTestService;
using CalroVex.MercuryCommonTestService.Enums;
using CalroVex.MercuryCommonTestService.Model;
using CalroVex.MercuryCommonTestService.Model.Enums;
using Xunit;

namespace CalroVex.ZenvoTor.Tests
{
    /// <summary>
    /// What the test service does, as the host reaches it.
    /// </summary>
    public class ZenvoTorTests
    {
        [Fact]
        public void Start_TakesRunningGotoRateFromLastPreparationGoto_AndUpdatesGases()
        {
            // The dispatcher is held back so that Running and the extra goto are in place before
            // the queued start executes.
            Host host = new Host(runDispatcher: false);
            List<string> changes = new List<string>();
            // The handler is subscribed before the dispatcher runs, so the assertion sees the
            // order in which the start raises its notifications.
            host.Service.PropertyChanged += (sender, e) => changes.Add(e.PropertyName);
            host.Service.Running = host.Service.CreateTest();
            // The template's preparation list already holds a goto, so this one becomes the last
            // of two.
            host.Procedure.PrepSegments.Add(new GotoSegment(host.Units, host.Instrument) { EditTime = new EditTime { MaxTemperatureRate = 20, MinTemperatureRate = 2 } });

            Host.RunDispatcher();

            Parameter gotoRate = ((GartanorTGATest)host.Service.Running).Limits.GotoRate;
            // Max and min come from the last goto's EditTime, and the current value equals the
            // minimum, 2.
            Assert.Equal(new[] { 20.0, 2.0, 2.0 }, new[] { gotoRate.MaxValue, gotoRate.MinValue, gotoRate.DoubleValue });
            Assert.Equal(new[] { "Sections", "Gases" }, changes);
        }

        [Fact]
        public void Start_WithOneGotoInPreparation_LeavesRunningGotoRate()
        {
            Host host = new Host(runDispatcher: false);
            host.Service.Running = host.Service.CreateTest();
            ((GotoSegment)host.Procedure.PrepSegments[0]).EditTime = new EditTime { MaxTemperatureRate = 20, MinTemperatureRate = 2 };

            Host.RunDispatcher();

            // With a single goto the rate range stays at its default maximum of 0.
            Assert.Equal(0.0, ((GartanorTGATest)host.Service.Running).Limits.GotoRate.MaxValue);
        }

        [Fact]
        public void CreateTest_LoadsTheWeightProcedureWithANewGuid_AndListensForGasLines()
        {
            Host host = new Host();

            GartanorTGATest test = (GartanorTGATest)host.Service.CreateTest();

            Assert.Same(host.Service, test.TestService);
            Assert.Equal(MercuryProcedureType.GartanorWeightTGAProcedureId, test.TestType);
            // The types follow the weight template built by AddCurieTemplate for the 3000 model.
            Assert.Equal(new[] { SegmentType.EquilibrateTP750, SegmentType.ConditioningGasLineAndPressure, SegmentType.Ramp, SegmentType.EquilibrateTP750 }, Host.Types(test.Procedure.Segments));
            Assert.True(test.IsValid);
            // Each created test gets its own identifier, different from both the template's and
            // the one already current.
            Assert.NotEqual(host.WeightProcedure.ProcedureGuid, test.ProcedureId);
            Assert.NotEqual(host.Current.ProcedureId, test.ProcedureId);

            // Standby line 2 now carries gas record 2.
            host.Cortex.GasLineDictionary = new Dictionary<int, int> { { 1, 0 }, { 2, 2 }, { 3, 1 } };

            // After the dictionary is replaced, without calling ReAdjustProcedureLimits, the first
            // segment shows record 2's TempMax of 800 instead of record 1's 600.
            Assert.Equal(800.0, ((GasAffectedSegment)test.Procedure.Segments[0]).TempMax);
        }

        [Fact]
        public void CurrentSegmentCollection_FollowsTheView_AndIsUnattachedWithNoCurrentTest()
        {
            Host host = new Host();
            Assert.Same(host.Procedure.Segments, host.Service.CurrentSegmentCollection);

            host.Current.IsCurrentViewBuoyancy = true;
            // The buoyancy view switches the exposed collection to the preparation segments.
            Assert.Same(host.Procedure.PrepSegments, host.Service.CurrentSegmentCollection);

            host.Service.Current = null;
            host.Service.CurrentSegmentCollection.Add(new GotoSegment(host.Units, host.Instrument));
            // With no current test, additions go to a list that is not kept, so the next read is
            // empty.
            Assert.Empty(host.Service.CurrentSegmentCollection);
        }

        [Fact]
        public void RunningSegmentCollection_LaysOutPreparationMainAndMeasurements()
        {
            Host host = new Host();
            // With no running test the property is null rather than an empty list.
            Assert.Null(host.Service.RunningSegmentCollection);
            host.AddProcedure(MercuryProcedureType.TGA, new RampSegment(host.Units, host.Instrument));
            host.AddProcedure(MercuryProcedureType.TGABuoyancy, new RampSegment(host.Units, host.Instrument));
            GartanorTGATest running = (GartanorTGATest)host.Service.CreateTest();
            host.Service.Running = running;

            // For the weight test type the view is the procedure's own segment list.
            Assert.Same(running.Procedure.Segments, host.Service.RunningSegmentCollection);

            running.TestType = MercuryProcedureType.TGA;
            IList<ISegment> tga = host.Service.RunningSegmentCollection;
            // The TGA layout wraps the main segments between a goto and prep end, then Measure1, a
            // repeated ramp and Measure2.
            Assert.Equal(new[] { SegmentType.Goto, SegmentType.PrepEnd, SegmentType.Ramp, SegmentType.Measure1, SegmentType.Ramp, SegmentType.Measure2 }, Host.Types(tga));
            Assert.Same(running.Procedure.Segments[0], tga[2]);
            // The second ramp is a separate instance, not the procedure's own segment reused.
            Assert.NotSame(tga[2], tga[4]);

            running.TestType = MercuryProcedureType.TGABuoyancy;
            // The buoyancy layout ends with Measure3 after Measure1, with no repeated ramp.
            Assert.Equal(new[] { SegmentType.Goto, SegmentType.PrepEnd, SegmentType.Ramp, SegmentType.Measure1, SegmentType.Measure3 }, Host.Types(host.Service.RunningSegmentCollection));
        }

        [Fact]
        public void AddSegment_AddsASelectedCloneWithBlendingGases_OrIntoTheRunningProcedure()
        {
            Host host = new Host();
            List<string> changes = new List<string>();
            ((INotifyPropertyChanged)host.Current).PropertyChanged += (sender, e) => changes.Add(e.PropertyName);
            GasLineAndPressureSegment source = new GasLineAndPressureSegment(host.Units, host.Instrument);

            host.Service.AddSegment(source, SegmentCollection.Current);
            // A null segment is ignored, so the four template segments grow to five, not six.
            host.Service.AddSegment(null, SegmentCollection.Current);

            GasLineAndPressureSegment added = (GasLineAndPressureSegment)host.Procedure.Segments.Last();
            Assert.Equal(5, host.Procedure.Segments.Count);
            Assert.NotSame(source, added);
            Assert.NotEqual(source.InstrumentItemSegment.UniqueTag, added.InstrumentItemSegment.UniqueTag);
            Assert.Equal(new ISegment[] { added }, host.Procedure.AllSegments.Where(segment => segment.IsSelected));
            // Channels A and B take the blending unit's primary gas 2 and secondary gas 3.
            Assert.Equal(new[] { 2, 3 }, new[] { added.ChannelA.SelectedChannel, added.ChannelB.SelectedChannel });
            Assert.Contains("IsValid", changes);

            GartanorTGATest running = (GartanorTGATest)host.Service.CreateTest();
            host.Service.Running = running;
            host.Service.AddSegment(new EquilibrateTPSegment750(host.Units, host.Instrument), SegmentCollection.Running);

            // The running weight procedure has the same four template segments plus the added one.
            Assert.Equal(5, running.Procedure.Segments.Count);
            Assert.Equal(1000.0, running.Procedure.MaxValue);
            Assert.Equal(1000.0, ((GasAffectedSegment)running.Procedure.Segments[4]).TempMax);

            host.AddProcedure(MercuryProcedureType.TGA, new RampSegment(host.Units, host.Instrument));
            running.TestType = MercuryProcedureType.TGA;
            host.Service.AddSegment(new IsoThermalSegment(host.Units, host.Instrument), SegmentCollection.Running);
            // Once the type changes to TGA, the running procedure holds the TGA template's ramp
            // followed by the added isothermal segment.
            Assert.Equal(new[] { SegmentType.Ramp, SegmentType.IsoThermal }, Host.Types(running.Procedure.Segments));
        }

        [Fact]
        public void PanNumberMax_IsTheTopOfTheHostsRange()
        {
            // The host's instrument sets MinPanNumber to 1, and the service reports 25 as the
            // upper end of the range.
            Assert.Equal(25, new Host().Service.MaxPanNumber);
        }
    }
}
