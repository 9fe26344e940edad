/*
 * Copies a user DTO's id and name into a domain record.
 */
namespace CyveTor.Server.Plugins.Harvest.DataAccess.Models;

public record User(long Id, string Name)
{
    public static User FromDto(UserDto dto)
    {
        return new User(dto.Id, dto.Name);
    }
}
