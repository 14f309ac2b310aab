-- The rival houses: Config.ai.RivalStartFunc runs once for each rival at a new game, a rival's AIUpdateFunc whenever
-- its next update is due. Each rival launches the recipes of its market segments that it has not launched yet.
function RivalStart(rival)
    rival:LogAI("Opened its doors")
end

function RivalUpdate(rival)
    rival:StartLoop("Launch")
    for _, segment in ipairs(rival:GetMarketSegments()) do
        for _, recipe in ipairs(rival:GetRecipesInSegment(segment, true)) do
            rival:LaunchPotion(recipe, rival.MaxAppeal, segment)
        end
    end
    rival:IdleAndSwitchState(12, "Launch")
end
