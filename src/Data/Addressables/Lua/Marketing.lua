-- A launch's marketing (LaunchMarketingAction), run by ReportMarketingResults at the launched potion's first sale: the
-- result's trend tag on the potion for a few days (the tags the launch dialog names); the cleanup runs when it ends.
LaunchTags = { ModerateSuccess = "Trend_Noticed", Success = "Trend_Accepted", GreatSuccess = "Trend_Praised", EpicSuccess = "Trend_Adored" }

function LaunchMarketing_Start(params)
    local days = 3
    local tag = LaunchTags[params.Result]
    if tag ~= nil and params.PotionId ~= nil then
        AddPotionTag(params.PotionId, tag, 1, days)
    end
    return { Result = params.Result, Duration = days, TagDuration = days, Fame = 0 }
end

function LaunchMarketing_Cleanup(data)
end

-- Posters (a marketing desk's action): more Townsfolk come while they hang, the more the better the result; taken down
-- when the campaign ends.
PostersMultipliers = { Flop = 1, ModerateSuccess = 1.25, Success = 1.5, GreatSuccess = 1.5, EpicSuccess = 2 }

function Posters_Start(params)
    local id = AddCustomerModifier("Townsfolk", PostersMultipliers[params.Result], "MarketingAction/Posters")
    return { Result = params.Result, Duration = 2, ModifierId = id, Worker = params.Worker,
             ResultDetails = "{Worker} put up posters all over town." }
end

function Posters_Cleanup(data)
    RemoveCustomerModifier(data.ModifierId)
end

-- Demonstration (a marketing desk's action for one department): the town notices the department's potions while it runs.
function Demonstration_Start(params)
    local id = AddPotionTrendModifier(params.PotionCategory, "Trend_Noticed", 1)
    return { Result = params.Result, Duration = 2, ModifierId = id, Worker = params.Worker,
             ResultDetails = "{Worker} showed the town what the shop brews." }
end

function Demonstration_Cleanup(data)
    RemovePotionTrendModifier(data.ModifierId)
end
