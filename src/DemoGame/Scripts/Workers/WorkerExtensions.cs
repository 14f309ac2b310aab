/// <summary>
/// Looks up a skill's display text under "Worker/" plus its enum name.
/// </summary>
public static class WorkerSkillExtensions
{
    public static string GetLocalizedName(this Worker.SkillType skill)
    {
        return Localize.GetText("Worker/" + skill.ToString());
    }
}
