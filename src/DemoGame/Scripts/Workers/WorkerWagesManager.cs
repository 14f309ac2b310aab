using System.Collections.Generic;

// Daily wage of a worker: the pay rate of the level of its main skill, scaled by that profession's modifier.
// The rates are the scenario's (copied from GameConfiguration.workers.workerPayRates, or chosen for a custom scenario).
public static class WorkerWagesManager
{
    public static float GetWage(List<LedgerWorkerStatsSkills> skills)
    {
        if (skills == null || skills.Count == 0)
            return 0;

        // main skill: the highest value, ties go to the skill first in MainWorkerSkillPriorities
        int[] priority = GameConfiguration.MainWorkerSkillPriorities;
        LedgerWorkerStatsSkills main = skills[0];
        foreach (var skill in skills)
        {
            if (skill.value > main.value || (skill.value == main.value && priority[(int)skill.type] < priority[(int)main.type]))
                main = skill;
        }

        var rates = GameManager.Config.scenario.workerPayRates;
        return GetPayRate(rates, main.value) * GetProfessionModifier(rates, main.type);
    }

    private static float GetPayRate(GameConfiguration.WorkerPayRates rates, int level)
    {
        if (level >= 5)
            return rates.grandMasterPayRate;
        if (level == 4)
            return rates.masterPayRate;
        if (level == 3)
            return rates.veteranPayRate;
        if (level == 2)
            return rates.adeptPayRate;
        return rates.novicePayRate;
    }

    private static float GetProfessionModifier(GameConfiguration.WorkerPayRates rates, Worker.SkillType type)
    {
        switch (type)
        {
            case Worker.SkillType.Alchemy:
                return rates.alchemistPayRateModifier;
            case Worker.SkillType.Machinery:
                return rates.operatorPayRateModifier;
            case Worker.SkillType.Sales:
                return rates.clerkPayRateModifier;
            case Worker.SkillType.Administration:
                return rates.managerPayRateModifier;
            case Worker.SkillType.Gardening:
                return rates.gardenerPayRateModifier;
            default:
                return rates.greaserPayRateModifier;
        }
    }
}
