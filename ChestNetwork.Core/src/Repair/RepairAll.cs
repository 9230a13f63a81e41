using System;

namespace ChestNetwork.Core.Repair;

// Repairs items until none is pending or the cap is reached.
public static class RepairAll
{
    public static int Run(Func<bool> anyRepairable, Action repairOne, int maxRepairs)
    {
        if (anyRepairable is null) throw new ArgumentNullException(nameof(anyRepairable));
        if (repairOne is null) throw new ArgumentNullException(nameof(repairOne));

        var repaired = 0;
        // Checked before every repair; zero or negative maxRepairs repairs nothing and never calls
        // anyRepairable.
        while (repaired < maxRepairs && anyRepairable())
        {
            repairOne();
            repaired++;
        }
        return repaired;
    }
}
