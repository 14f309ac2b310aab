-- The random events' script and hourly update functions, run by QuestManager.Initialize (label "LuaScript", again after a
-- load: "Reload"); the current event's variables are read and set with GetVar/SetVar.

-- The festival opens: the town starts counting its visitors.
function Festival_Start(eventName)
    SetVar("FestivalVisitors", 0)
end

-- Each hour of the festival brings more visitors.
function Festival_Update(eventData)
    SetVar("FestivalVisitors", GetVar("FestivalVisitors") + 10)
end
