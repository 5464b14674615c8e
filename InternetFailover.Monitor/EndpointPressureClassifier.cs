/*
 * Sorts a snapshot of machine resource readings into one of three levels: "Normal", "Busy" or
 * "Constrained". Each of six metrics is checked against a severe threshold and a lower moderate
 * threshold. The level is taken from the most serious list that is not empty. The readable reasons
 * and explanation text go back in an assessment, with a flag that is true whenever the level is
 * not "Normal".
 */
namespace InternetFailover.Monitor;

static class EndpointPressureClassifier
{
    public static EndpointHealthCollector.Assessment Assess(
        EndpointHealthCollector.Pressure p)
    {
        var severe = new List<string>();
        var moderate = new List<string>();

        // Records at most one reason per metric, and severe takes precedence: CPU at 92 passes
        // both checks but lands only in the severe list, while CPU at 80 lands in the moderate
        // list.
        void add(bool isSevere, string severeText, bool isModerate, string moderateText)
        {
            if (isSevere)
            {
                severe.Add(severeText);
            }
            else if (isModerate)
            {
                moderate.Add(moderateText);
            }
        }

        add(
            p.CpuPercent >= 90,
            "CPU is nearly saturated",
            p.CpuPercent >= 75,
            "CPU load is elevated");

        // The "> 0" guard means a reading of zero adds no reason at all. For example, 4 gives the
        // severe text, 10 gives the moderate text and 0 gives nothing.
        add(
            p.AvailableMemoryPercent > 0 && p.AvailableMemoryPercent <= 5,
            "very little memory is available",
            p.AvailableMemoryPercent > 0 && p.AvailableMemoryPercent <= 12,
            "available memory is low");

        add(
            p.PagingPagesPerSecond >= 200,
            "Windows is paging heavily",
            p.PagingPagesPerSecond >= 40,
            "Windows is actively paging");

        add(
            p.CommitUsedPercent >= 95,
            "the memory commit limit is nearly exhausted",
            p.CommitUsedPercent >= 85,
            "memory commitment is high");

        add(
            p.DiskLatencyMs >= 50,
            "disk response is severely delayed",
            p.DiskLatencyMs >= 20,
            "disk response is slow");

        add(
            p.SystemDriveFreePercent > 0 && p.SystemDriveFreePercent <= 5,
            "the system drive is almost full",
            p.SystemDriveFreePercent > 0 && p.SystemDriveFreePercent <= 10,
            "system-drive free space is low");

        // One severe reason is enough for "Constrained", even with several moderate ones. "Busy"
        // needs at least one moderate reason and no severe ones.
        string level = severe.Count > 0
            ? "Constrained"
            : moderate.Count > 0
                ? "Busy"
                : "Normal";

        // Severe reasons come first, then moderate ones, each in the fixed order the checks run
        // above.
        var reasons = severe.Concat(moderate).ToArray();
        string explanation = level switch
        {
            "Constrained" =>
                "This computer is under significant resource pressure and may feel slow even when the internet is healthy.",

            "Busy" =>
                "This computer has some resource pressure that may contribute to sluggishness.",

            _ =>
                "Computer resource levels are normal; local machine load is unlikely to explain internet slowness."
        };

        // The final argument is true for both "Busy" and "Constrained".
        return new EndpointHealthCollector.Assessment(
            level,
            explanation,
            reasons,
            level != "Normal");
    }
}
