using Oblatix.CyveTor.Shared.TranslationServices;

namespace Oblatix.CyveTor.Server.ProductivityAndCategories.Settings;

public record AssigneeTypeName(AssigneeType Type, string Name);

public static class AssigneeTypeNames
{
    /// <summary>
    /// The assignee types in a fixed order, team then user, with translated names.
    /// </summary>
    public static IEnumerable<AssigneeTypeName> Get(ITranslation translation)
    {
        yield return new AssigneeTypeName(AssigneeType.Team, translation.Translate("assigneeType.team"));
        yield return new AssigneeTypeName(AssigneeType.User, translation.Translate("assigneeType.user"));
    }
}
