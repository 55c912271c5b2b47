// Stand-in for the host application's framework (application, plug-in delegate, units,
// notification and signal services). The host program can't be had here; this holds only the
// members the plug-in calls, with the values the host (or a test) sets.
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using CalroVex.InstrumentSupport;
using CalroVex.MercuryCommonApplicationService;
using CalroVex.MercuryCommonPublicInterfaces;

namespace CalroVex.CommonComponents.General
{
    public static class CheckParameter
    {
        /// <summary>
        /// Reports a failed cast (a null) through Trace; the caller goes on and checks for null.
        /// </summary>
        public static void ForAsFailure(object value)
        {
            if (value == null)
                Trace.TraceError("CheckParameter: object is null or not of the expected type.");
        }
    }
}

namespace CalroVex.CommonComponents.General.FastSerialization
{
}

namespace CalroVex.MercuryCommonApplicationService
{
    /// <summary>
    /// User levels; a lower value is more privilege.
    /// </summary>
    public enum ApplicationUserLevel
    {
        SuperUser,
        CustomerTemplates,
    }

    public enum InstrumentModels
    {
        Gartanor3000,
        Gartanor7XX,
    }

    public interface IApplicationService
    {
        ApplicationUserLevel UserLevel { get; }
        ITriosPluginDelegate PluginDelegate { get; }
    }

    public class ApplicationService : IApplicationService
    {
        public ApplicationUserLevel UserLevel { get; set; }
        public ITriosPluginDelegate PluginDelegate { get; set; }
    }
}

namespace CalroVex.MercuryCommonPublicInterfaces
{
    public enum MercuryTestMode
    {
        Standard,
    }

    public interface ITriosPluginDelegate
    {
        InstrumentModels Model { get; }
        IEnumerable<KeyValuePair<MercuryProcedureType, string>> GetTestList(MercuryTestMode mode, ApplicationUserLevel userLevel);
        IEnumerable<int> GetUserLevelSignals(ApplicationUserLevel userLevel);
        IEnumerable<MercuryStandard> TemperatureStandardList { get; }
        IEnumerable<MercuryStandard> HeatCpStandardsList { get; }
    }

    /// <summary>
    /// What the host configured for the plug-in: model, test lists, signals and standards.
    /// </summary>
    public class TriosPluginDelegate : ITriosPluginDelegate
    {
        public InstrumentModels Model { get; set; }
        public Dictionary<(MercuryTestMode, ApplicationUserLevel), List<KeyValuePair<MercuryProcedureType, string>>> TestLists { get; } = new Dictionary<(MercuryTestMode, ApplicationUserLevel), List<KeyValuePair<MercuryProcedureType, string>>>();
        public Dictionary<ApplicationUserLevel, List<int>> UserLevelSignals { get; } = new Dictionary<ApplicationUserLevel, List<int>>();
        public List<MercuryStandard> TemperatureStandards { get; } = new List<MercuryStandard>();
        public List<MercuryStandard> HeatCpStandards { get; } = new List<MercuryStandard>();

        public IEnumerable<MercuryStandard> TemperatureStandardList => TemperatureStandards;
        public IEnumerable<MercuryStandard> HeatCpStandardsList => HeatCpStandards;

        public IEnumerable<KeyValuePair<MercuryProcedureType, string>> GetTestList(MercuryTestMode mode, ApplicationUserLevel userLevel)
        {
            return TestLists.TryGetValue((mode, userLevel), out var tests) ? tests : Enumerable.Empty<KeyValuePair<MercuryProcedureType, string>>();
        }

        public IEnumerable<int> GetUserLevelSignals(ApplicationUserLevel userLevel)
        {
            return UserLevelSignals.TryGetValue(userLevel, out var signals) ? signals : Enumerable.Empty<int>();
        }
    }
}

namespace CalroVex.MercuryCommonUnitsService
{
    public interface IUnitsService
    {
    }

    public class UnitsService : IUnitsService
    {
    }
}

namespace CalroVex.MercuryCommonNotificationService
{
    public interface INotificationService
    {
    }

    public class NotificationService : INotificationService
    {
    }
}

namespace CalroVex.MercuryCommonSignalsService
{
    public interface ISignalsService
    {
    }

    public class SignalsService : ISignalsService
    {
    }
}
