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
