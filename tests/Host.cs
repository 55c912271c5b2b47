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
using CalroVex.MercuryCommonTestService.Enums;
using CalroVex.MercuryCommonTestService.Model;
using CalroVex.MercuryCommonUnitsService;

namespace CalroVex.ZenvoTor.Tests
{
    /// <summary>
    /// Does the host's part for a test: configures the instrument (a 3000 with three gas lines, or a
    /// 7XX with four) and the application, creates the service and its current test, and runs the
    /// dispatcher.
    /// </summary>
    internal sealed class Host
    {
        public readonly UnitsService Units = new UnitsService();
        public readonly TgaInstrument Instrument = new TgaInstrument { MinPanNumber = 1 };
        public readonly TGACortexNode Cortex;
        public readonly TriosPluginDelegate Plugin;
        public readonly ApplicationService Application;
        public readonly MercuryPanType Platinum = new MercuryPanType { PanType = PanKind.Platinum };
        public readonly MercuryPanType Ceramic = new MercuryPanType { PanType = PanKind.Ceramic };
        public readonly TGACmdSetProcedureAction WeightProcedure;
        public readonly ZenvoTor Service;
        private readonly bool _is3000;

        // Temperatures in °C, pressures in Pa.
        public static readonly GartanorGasTypeRecord[] Gases =
        {
            new GartanorGasTypeRecord { TempMin = 0, TempMax = 1000, PressureMin = 0, PressureMax = 8000000, FlowMin = 10, FlowMax = 200, ChemicalBehavior = "Inert" },
            new GartanorGasTypeRecord { TempMin = 20, TempMax = 600, PressureMin = 100000, PressureMax = 2000000, FlowMin = 20, FlowMax = 100, ChemicalBehavior = "Oxidizing" },
            new GartanorGasTypeRecord { TempMin = 50, TempMax = 800, PressureMin = 0, PressureMax = 5000000, FlowMin = 5, FlowMax = 150, ChemicalBehavior = "Reducing" },
            new GartanorGasTypeRecord { TempMin = 10, TempMax = 900, PressureMin = 200000, PressureMax = 6000000, FlowMin = 30, FlowMax = 120, ChemicalBehavior = "Inert" },
        };

        // The pan materials' top temperatures are set once, before any test runs.
        static Host()
        {
            PanTypeLimitsNames.MaxLimits[PanKind.Platinum] = 1000;
            PanTypeLimitsNames.MaxLimits[PanKind.Ceramic] = 1200;
        }

        public Host(InstrumentModels model = InstrumentModels.Gartanor3000, bool runDispatcher = true)
        {
            _is3000 = model == InstrumentModels.Gartanor3000;
            Cortex = new TGACortexNode
            {
                Model = _is3000 ? MercuryInstrumentModels.Gartanor3000 : MercuryInstrumentModels.Gartanor7XX,
                GasTypeRecords = new List<GartanorGasTypeRecord>(Gases),
                GasLineDictionary = _is3000 ? new Dictionary<int, int> { { 1, 0 }, { 2, 1 }, { 3, 2 } } : new Dictionary<int, int> { { 1, 0 }, { 2, 1 }, { 3, 2 }, { 4, 3 } },
                StandbyConditions = new StandbyConditions { GasLine = 2, RoomGasLine = 3 },
                RoomConditions750 = new Conditions750 { Flow3Enabled = true },
                StandbyConditions750 = new Conditions750 { Flow2Enabled = true },
            };
            Instrument.Cortex = Cortex;
            Instrument.Limits.MaxServiceTemperature = 1500;
            Instrument.Limits.MaxTemperature = 1100;
            Instrument.Limits.MinTemperature = 5;
            Instrument.Limits.MaxPressure = 70;
            Instrument.Limits.MaxFlow = 300;
            Instrument.PanTypesList.Add(Platinum);
            Instrument.PanTypesList.Add(Ceramic);
            Instrument.BlendingGdm.ChannelList.AddRange(new[] { new KeyValuePair<int, string>(1, "N2"), new KeyValuePair<int, string>(2, "He"), new KeyValuePair<int, string>(3, "CO2") });
            Instrument.BlendingGdm.PrimaryGas = 2;
            Instrument.BlendingGdm.SecondaryGas = 3;

            Plugin = new TriosPluginDelegate { Model = model };
            Application = new ApplicationService { UserLevel = ApplicationUserLevel.CustomerTemplates, PluginDelegate = Plugin };

            WeightProcedure = AddCurieTemplate(MercuryProcedureType.GartanorWeightTGAProcedureId);
            WeightProcedure.ProcedureGuid = Guid.NewGuid();

            // The host creates the service and its current test, then runs the queued start.
            Service = new ZenvoTor(Units, Instrument, Application, new NotificationService(), new SignalsService());
            Service.Current = Service.CreateTest();
            if (runDispatcher)
                RunDispatcher();
        }

        public GartanorTGATest Current => (GartanorTGATest)Service.Current;
        public GartanorTGAProcedure Procedure => (GartanorTGAProcedure)Service.Current.Procedure;

        /// <summary>
        /// Gives the instrument a procedure of that type made of those segments.
        /// </summary>
        public TGACmdSetProcedureAction AddProcedure(MercuryProcedureType type, params Segment[] segments)
        {
            TGACmdSetProcedureAction procedure = new TGACmdSetProcedureAction { TemplateType = type };
            foreach (Segment segment in segments)
                procedure.Add(segment.InstrumentItemSegment);
            Instrument.Procedures[type] = procedure;
            return procedure;
        }

        /// <summary>
        /// Gives the instrument a procedure of that type holding what a standard's Curie cycles are
        /// built from: equilibrate, conditioning (line 1; on the 7XX with gas 4), ramp, equilibrate.
        /// </summary>
        public TGACmdSetProcedureAction AddCurieTemplate(MercuryProcedureType type)
        {
            return AddProcedure(type,
                new EquilibrateTPSegment750(Units, Instrument),
                _is3000 ? (Segment)new GasLineAndPressureSegment(Units, Instrument) : new GasLineSegment750(Units, Instrument) { Gas4Enabled = true },
                new RampSegment(Units, Instrument),
                new EquilibrateTPSegment750(Units, Instrument));
        }

        public static SegmentType[] Types(IEnumerable<ISegment> segments)
        {
            return segments.Select(segment => segment.Type).ToArray();
        }

        /// <summary>
        /// Runs what is queued on this thread's dispatcher, until a Background item ends the frame.
        /// </summary>
        public static void RunDispatcher()
        {
            DispatcherFrame frame = new DispatcherFrame();
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => frame.Continue = false));
            Dispatcher.PushFrame(frame);
        }
    }
}
