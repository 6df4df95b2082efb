/*
 * Checks that RegistrationService and RegistrationKeyValidator refuse keys whose signature they
 * don't accept. It also checks that nothing invalid changes the registrations file and that an
 * unreadable file counts as no registration. MakeKey builds JSON web tokens whose claims match
 * this host, app and version, so only the signature or the format differs. Each test has its own
 * temp folder holding Registrations.json.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using MiroRen;
using Xunit;

namespace MiroRen.Tests;

public sealed class RegistrationServiceTests : IDisposable
{
    private const string AppId = "Test App";
    private const string Version = "1.0";
    private const string Email = "user@example.com";
    private readonly string _folder = Directory.CreateTempSubdirectory("miroren").FullName;
    private string FilePath => Path.Combine(_folder, "Registrations.json");

    public void Dispose() => Directory.Delete(_folder, true);

    // Claims that name this machine, app and version exactly; only the signature is foreign.
    private static string MakeKey(string kind)
    {
        // The host id is the part before the first '|' of a separate service's
        // RegistrationInfoAsText.
        var hostId = new RegistrationService(Path.Combine(Path.GetTempPath(), "none.json"), AppId, Version)
            .RegistrationInfoAsText.Split('|')[0];
        var descriptor = new SecurityTokenDescriptor
        {
            Claims = new Dictionary<string, object>
            {
                ["email"] = Email, ["hostId"] = hostId, ["applicationId"] = AppId,
                ["applicationVersion"] = Version, ["expires"] = "31.12.2099"
            }
        };
        // garbage is no token at all. other-key is signed with a freshly generated 2048-bit RSA
        // key, and any other kind is created with no signing credentials.
        if (kind == "garbage")
        {
            return "not-a-token";
        }
        if (kind == "other-key")
        {
            descriptor.SigningCredentials = new SigningCredentials(new RsaSecurityKey(RSA.Create(2048)), SecurityAlgorithms.RsaSha256);
        }
        return new JsonWebTokenHandler().CreateToken(descriptor);
    }

    [Fact]
    public void KeyFileIsLoadedAndForeignKeyIsNotSaved()
    {
        // A saved foreign-signed key is listed but doesn't register. A failed Register raises
        // RegisterEvent once with false and leaves the file unchanged.
        var saved = MakeKey("other-key");
        File.WriteAllText(FilePath, JsonSerializer.Serialize(new[] { saved }));
        var before = File.ReadAllText(FilePath);

        var service = new RegistrationService(FilePath, AppId, Version);
        var events = new List<bool>();
        service.RegisterEvent += events.Add;

        Assert.False(service.IsRegistered);
        Assert.Equal([saved], service.GetRegistrationKeyList());
        Assert.Equal(RegistrationService.ReturnCode.registrationFail, service.Register(Email, MakeKey("other-key")));
        Assert.False(service.IsRegistered);
        Assert.Equal([false], events);
        Assert.Null(service.ExpiryDate);
        Assert.Equal(before, File.ReadAllText(FilePath));
        Assert.Equal([saved], service.GetRegistrationKeyList());
    }

    [Theory]
    [InlineData("other-key")]
    [InlineData("unsigned")]
    [InlineData("garbage")]
    public void KeyNotSignedByTheVendorIsRefused(string kind)
    {
        var key = MakeKey(kind);
        var validator = new RegistrationKeyValidator();
        var service = new RegistrationService(FilePath, AppId, Version);

        // Every form fails the same way: no token, no expiry, and empty host id and email.
        // Register fails without creating the file.
        Assert.Null(validator.ValidateLicenseToken(key, out var expired, false));
        Assert.Null(expired);
        Assert.False(validator.GetRegistrationKeyInfo(key, out var hostId, out _, out _, out var email, out _));
        Assert.Equal((string.Empty, string.Empty), (hostId, email));
        Assert.False(service.IsKeyValid(key, Email));
        Assert.Equal(RegistrationService.ReturnCode.registrationFail, service.Register(Email, key));
        Assert.False(File.Exists(FilePath));
        Assert.Empty(service.GetRegistrationKeyList());
    }

    [Theory]
    [InlineData("null")]
    [InlineData("{ not json")]
    [InlineData("[1, 2]")]
    public void UnreadableRegistrationsFileLeavesServiceUnregistered(string content)
    {
        // The literal null, broken JSON and an array of numbers must each leave the service
        // unregistered, with an empty key list and Email. The file itself must not be rewritten.
        File.WriteAllText(FilePath, content);

        var service = new RegistrationService(FilePath, AppId, Version);

        Assert.False(service.IsRegistered);
        Assert.Empty(service.GetRegistrationKeyList());
        Assert.Equal(string.Empty, service.Email);
        Assert.Equal(content, File.ReadAllText(FilePath));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void UnregisterOnUnregisteredServiceKeepsTheFile(bool withFile)
    {
        var saved = MakeKey("other-key");
        var content = JsonSerializer.Serialize(new[] { saved });
        if (withFile)
        {
            File.WriteAllText(FilePath, content);
        }
        var service = new RegistrationService(FilePath, AppId, Version);

        // Unregister returns true with nothing registered. It neither creates a missing file nor
        // changes an existing one.
        Assert.True(service.Unregister());

        Assert.False(service.IsRegistered);
        Assert.Equal(withFile, File.Exists(FilePath));
        if (withFile)
        {
            Assert.Equal(content, File.ReadAllText(FilePath));
            Assert.Equal([saved], service.GetRegistrationKeyList());
        }
    }

    [Fact]
    public void KeyListIsACopy()
    {
        File.WriteAllText(FilePath, JsonSerializer.Serialize(new[] { "a", "b" }));
        var service = new RegistrationService(FilePath, AppId, Version);

        // The returned list is a copy, so clearing and refilling it leaves the loaded a, b in
        // place. The entries are listed even though they are not tokens.
        var list = service.GetRegistrationKeyList();
        list.Clear();
        list.Add("c");

        Assert.Equal(["a", "b"], service.GetRegistrationKeyList());
    }
}
