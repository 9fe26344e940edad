using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Shared.Users;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Oblatix.CyveTor.Server.Tests;

/// <summary>
/// The real Program on a data folder of its own, with its administrator from configuration.
/// </summary>
public class ServerFactory : WebApplicationFactory<Program>
{
    public const string Admin = "admin@example.com";
    public const string Password = "admin-secret";

    public string DataDirectory { get; } = Directory.CreateTempSubdirectory("cyvetor-tests").FullName;

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("CyveTor:DataDirectory", DataDirectory);
        builder.UseSetting("CyveTor:AdminUsername", Admin);
        builder.UseSetting("CyveTor:AdminPassword", Password);
    }

    public HttpClient CreateClient(string username, string password)
    {
        var client = CreateClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
            Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":" + password)));
        return client;
    }

    public HttpClient CreateAdminClient() => CreateClient(Admin, Password);

    public T Resolve<T>() where T : notnull => (T)Services.GetService(typeof(T))!;

    /// <summary>
    /// A CyveTor user in no server role.
    /// </summary>
    public Task<ServerUser> CreateUserAsync(string username, string password)
    {
        return Resolve<IUserDatabase>().SaveAsync(ServerUser.CreateNew("CyveTor", username.ToLowerInvariant(), username, username,
            Resolve<PasswordHasher>().HashPassword(password)), CancellationToken.None);
    }

    public void WriteDataFile(string name, string json) => File.WriteAllText(Path.Combine(DataDirectory, name + ".json"), json);

    public static Task<HttpResponseMessage> PostRequestAsync(HttpClient client, string requestName, object body)
    {
        return client.PostAsync("/ui-api/requests/" + requestName,
            new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"));
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        if (Directory.Exists(DataDirectory))
            Directory.Delete(DataDirectory, true);
    }
}
