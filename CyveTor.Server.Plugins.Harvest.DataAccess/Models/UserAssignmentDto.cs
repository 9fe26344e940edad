/*
 * JSON shape of a user's assignment to a project, with an active flag, timestamps, and the nested
 * project and user.
 */
using System.Text.Json.Serialization;

namespace CyveTor.Server.Plugins.Harvest.DataAccess.Models;

public record UserAssignmentDto(
    long Id,
    [property: JsonPropertyName("is_active")] bool IsActive,
    [property: JsonPropertyName("created_at")] DateTime CreatedAt,
    [property: JsonPropertyName("updated_at")] DateTime UpdatedAt,
    ProjectDto Project,
    UserDto User);
