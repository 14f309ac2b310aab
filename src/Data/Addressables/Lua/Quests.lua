-- The quests' Init and Finish functions, run by QuestManager.Initialize (label "LuaScript", again after a load: "Reload").

-- The banker's warning after missed loan payments: the days to pay come from the warning's Deadline.
function Banker_LoanWarning_Init()
    SetVar("Duration", tonumber(GetVar("Deadline")))
end
