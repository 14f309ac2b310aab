-- The quests' Init and Finish functions, run by QuestManager.Initialize (label "LuaScript", again after a load: "Reload").

-- The banker's warning after missed loan payments: the days to pay come from the warning's Deadline.
function Banker_LoanWarning_Init()
    SetVar("Duration", tonumber(GetVar("Deadline")))
end

-- The mayor asks for two potions of vitality.
function Mayor_Request_Init()
    SetVar("Amount", 2)
    SetVar("PotionRecipe", "85dae913-5fe7-5cfe-9b48-19a731217b97")
end

-- Delivered, the request succeeds (and counts for the mayor's faction); past its time, it fails.
function Mayor_Request_Finish(result)
    if result.Delivered then
        SetQuestState(Variable["QuestName"], "success")
    else
        SetQuestState(Variable["QuestName"], "failure")
    end
end
