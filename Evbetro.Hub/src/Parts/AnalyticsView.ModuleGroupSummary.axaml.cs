/*
 * Reduces one module-title group of analytics records to a tuple of averages, a count, a share of
 * records, an efficiency score and the latest start time.
 */
using Avalonia.Controls;
using Evbetro.HubSynchronization.LiteDbModel;
using LiteDB;

namespace Evbetro.Hub.Parts;

public partial class AnalyticsView : UserControl
{
    /// <summary>
    /// FrequencyPerDay divides this group's count by the number of distinct module titles in all of
    /// _analyticsData, with the divisor at least 1. EfficiencyIndex averages the completion rate
    /// with the mean duration divided by 10 and capped at 100: a rate of 80 and a duration of 300
    /// give (80 + 30) / 2 = 55.
    /// </summary>
    private (string ModuleTitle, float AverageCompletionRate, int RecordCount, float AverageDuration, double FrequencyPerDay, double EfficiencyIndex, DateTime LastActivity) SummarizeModuleGroup(IGrouping<string, AnalyticsData> g) =>
    (
        ModuleTitle: g.Key,
        AverageCompletionRate: g.Average(x => x.TaskCompletionRate),
        RecordCount: g.Count(),
        AverageDuration: g.Average(x => x.SessionDuration),
        FrequencyPerDay: g.Count() / Math.Max((double)_analyticsData.GroupBy(a => a.ModuleTitle).Count(), 1),
        EfficiencyIndex: (g.Average(x => x.TaskCompletionRate) + Math.Min(g.Average(x => x.SessionDuration) / 10.0, 100.0)) / 2.0,
        LastActivity: g.Max(x => x.StartTime)
    );
}
