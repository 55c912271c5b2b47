// The host's part: configures the stand-in instrument and application services, creates the
// ZenvoTor test service and its current test, runs the dispatcher, switches to a buoyancy
// template and adds segments.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;
using CalroVex.InstrumentGartanorTGA.Nodes;
using CalroVex.InstrumentGartanorTypesTga.Actions.Commands.CORTEX;
using CalroVex.InstrumentMercury;
using CalroVex.InstrumentSupport;
using CalroVex.InstrumentSupport.TrayAndPans;
using CalroVex.MercuryCommonApplicationService;
using CalroVex.MercuryCommonNotificationService;
using CalroVex.MercuryCommonPublicInterfaces;
using CalroVex.MercuryCommonSignalsService;
using CalroVex.MercuryCommonTestService.Model;
using CalroVex.MercuryCommonTestService.Model.Enums;
using CalroVex.MercuryCommonUnitsService;
using CalroVex.ZenvoTor;

namespace ZenvoTorExample
{
    internal static class Program
    {
        /// <summary>
        /// Everything runs on one thread. The service is created here, and RunDispatcher then
        /// drains this same thread's dispatcher, so any work queued during creation runs before the
        /// test is read.
        /// </summary>
        private static void Main()
        {
            // One units service is shared by every segment and by the test service.
            UnitsService units = new UnitsService();

            // A Gartanor 3000 with three gas lines.
            TgaInstrument instrument = new TgaInstrument
            {
                Cortex = new TGACortexNode
                {
                    Model = MercuryInstrumentModels.Gartanor3000,
                    GasTypeRecords = new List<GartanorGasTypeRecord>
                    {
                        new GartanorGasTypeRecord { TempMin = 0, TempMax = 1000, PressureMin = 0, PressureMax = 8000000, FlowMin = 10, FlowMax = 200 },
                        new GartanorGasTypeRecord { TempMin = 20, TempMax = 600, PressureMin = 100000, PressureMax = 2000000, FlowMin = 20, FlowMax = 100 },
                        new GartanorGasTypeRecord { TempMin = 0, TempMax = 800, PressureMin = 0, PressureMax = 5000000, FlowMin = 10, FlowMax = 150 },
                    },
                    GasLineDictionary = new Dictionary<int, int> { { 1, 0 }, { 2, 1 }, { 3, 2 } },
                    StandbyConditions = new StandbyConditions { GasLine = 1, RoomGasLine = 2 },
                },
            };
            instrument.Limits.MaxServiceTemperature = 1200;
            instrument.Limits.MaxTemperature = 1000;
            instrument.Limits.MinTemperature = 20;
            instrument.Limits.MaxPressure = 80;
            instrument.Limits.MaxFlow = 500;
            instrument.PanTypesList.Add(new MercuryPanType { PanType = PanKind.Platinum });
            instrument.PanTypesList.Add(new MercuryPanType { PanType = PanKind.Ceramic });
            // MaxLimits is static, so these entries last for the whole process and are visible to
            // any code that reads the table. Assigning through the indexer adds the key or
            // overwrites an earlier value. Platinum's 1000 matches MaxTemperature, and ceramic's
            // 1200 matches MaxServiceTemperature.
            PanTypeLimitsNames.MaxLimits[PanKind.Platinum] = 1000;
            PanTypeLimitsNames.MaxLimits[PanKind.Ceramic] = 1200;

            // The weight procedure and the manual buoyancy template the instrument holds.
            TGACmdSetProcedureAction weight = new TGACmdSetProcedureAction { TemplateType = MercuryProcedureType.GartanorWeightTGAProcedureId };
            // Each UI segment is built only to supply its instrument segment. The procedure keeps
            // the instrument segments, in this order (gas line and pressure, ramp, isothermal),
            // and the UI objects are dropped.
            weight.Add(new GasLineAndPressureSegment(units, instrument).InstrumentItemSegment);
            weight.Add(new RampSegment(units, instrument).InstrumentItemSegment);
            weight.Add(new IsoThermalSegment(units, instrument).InstrumentItemSegment);
            // Procedures is keyed by template type, so storing a second procedure of the same type
            // replaces the first. Both templates are stored before the service is created.
            instrument.Procedures[weight.TemplateType] = weight;
            TGACmdSetProcedureAction buoyancy = new TGACmdSetProcedureAction { TemplateType = MercuryProcedureType.GartanorManualBuoyancyTGAProcedureId };
            buoyancy.Add(new EquilibrateTPSegment750(units, instrument).InstrumentItemSegment);
            instrument.Procedures[buoyancy.TemplateType] = buoyancy;

            // Only Model is set on the plug-in delegate. Its test lists, user-level signals and
            // standard lists therefore stay empty, and its lookups return empty sequences. The
            // model matches the instrument's Gartanor3000.
            ApplicationService application = new ApplicationService
            {
                UserLevel = ApplicationUserLevel.CustomerTemplates,
                PluginDelegate = new TriosPluginDelegate { Model = InstrumentModels.Gartanor3000 },
            };

            // The service is built on this thread, and the test service base takes this thread's
            // dispatcher as its own, which is why RunDispatcher below must run on this same
            // thread.
            CalroVex.ZenvoTor.ZenvoTor service = new CalroVex.ZenvoTor.ZenvoTor(units, instrument, application, new NotificationService(), new SignalsService());
            // CreateTest only builds the test, with the Clean status by default. Assigning it to
            // Current is what makes IsEditingSegments read this test.
            service.Current = service.CreateTest();
            RunDispatcher();

            // The cast throws InvalidCastException if CreateTest returns a test of another class.
            GartanorTGATest test = (GartanorTGATest)service.Current;
            Console.WriteLine("Test type: " + test.TestType);
            Console.WriteLine("Segments: " + string.Join(", ", service.CurrentSegmentCollection.Select(segment => segment.Type)));

            // The host's template picker switches to a manual buoyancy template.
            test.TestType = MercuryProcedureType.GartanorManualBuoyancyTGAProcedureId;
            // The flag is raised for the first AddSegment and lowered for the second. The
            // Preparation and Segments lines printed below show which list each added segment
            // joined.
            test.IsCurrentViewBuoyancy = true;
            service.AddSegment(new IsoThermalSegment(units, instrument), SegmentCollection.Current);
            test.IsCurrentViewBuoyancy = false;
            service.AddSegment(new RampSegment(units, instrument), SegmentCollection.Current);
            Console.WriteLine("Test type: " + test.TestType);
            // The cast throws if the test's Procedure is not a GartanorTGAProcedure.
            Console.WriteLine("Preparation: " + string.Join(", ", ((GartanorTGAProcedure)test.Procedure).PrepSegments.Select(segment => segment.Type)));
            Console.WriteLine("Segments: " + string.Join(", ", test.Procedure.Segments.Select(segment => segment.Type)));

            // ToInstrument returns an IInstrumentItem. The cast to IMercuryProcedure lets its
            // segments be enumerated so that each segment's Id can be printed.
            IMercuryProcedure layout = (IMercuryProcedure)test.ToInstrument();
            Console.WriteLine("Instrument layout: " + string.Join(" ", layout.Select(segment => segment.Id)));
        }

        // Runs what is queued on this thread's dispatcher, until a Background item ends the frame.
        private static void RunDispatcher()
        {
            // A console thread has no message loop of its own, so work queued on its dispatcher
            // runs only while a frame is pushed.
            DispatcherFrame frame = new DispatcherFrame();
            // The dispatcher runs items highest priority first. Anything queued at a priority
            // above Background, before or during the frame, runs ahead of this item that stops the
            // loop, while items below Background may stay queued.
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => frame.Continue = false));
            // Blocks until the item above sets Continue to false; the frame then ends once that
            // item returns.
            Dispatcher.PushFrame(frame);
        }
    }
}
