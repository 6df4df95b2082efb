/*
 * Keeps this machine's registration for one application and version: a JSON list of signed keys on
 * disk, plus the key in use, its email and its expiry. The constructor computes a host id and, if
 * the file exists, loads the list. It picks the first key whose claims match and that passes full
 * validation. Register either gets a key from the registration server or takes one supplied
 * directly. Saving validates the key first and then rewrites the whole file. Every assignment to
 * IsRegistered raises RegisterEvent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Net.Http;
using System.Threading.Tasks;
using System.Text.Json.Serialization;

namespace MiroRen;

public class RegistrationService
{
    static string host = "applicationregistration.example";

    private readonly string _registrationFilePath;
    private readonly RegistrationKeyValidator _registrationKeyValidator;
    private readonly string _applicationId;
    private readonly string _applicationVersion;
    private readonly string _hostId;
    private bool _isRegistered;
    private DateTime? _expiryDate;
    private string _registrationKey = string.Empty;
    /// <summary>
    /// All keys read from or written to the registration file, including keys for other hosts,
    /// applications or versions. Each file write serializes this whole list.
    /// </summary>
    private List<string> _registrationKeyList = [];
    private string _email = string.Empty;

    public RegistrationService(string registrationFilePath, string applicationId, string applicationVersion)
    {
        _registrationFilePath = registrationFilePath;
        _applicationId = applicationId;
        _applicationVersion = applicationVersion;
        _hostId = GetHostId();
        _registrationKeyValidator = new RegistrationKeyValidator();
        if (File.Exists(_registrationFilePath))
        {
            IsRegistered = LoadRegistrationKeys();
        }
    }

    /// <summary>
    /// Online path: sends host, application, version and email to the server. A mailed registration
    /// returns without storing anything. A key returned as newly or already registered goes through
    /// the same validate-and-save step as a manually entered key. A null server result means
    /// failure.
    /// </summary>
    public async Task<ReturnCode> Register(string email)
    {
        var info = new RegistrationInfo()
        {
            ApplicationId = _applicationId, 
            ApplicationVersion = _applicationVersion, 
            Email = email, 
            HostId = _hostId
        };
        var result = await RegisterWithHostAsync(info);
        if (result != null) 
        {
            if (result.Result == RegistrationResult.Response.RegisteredWithMail)
            { 
                return ReturnCode.registrationWillBeSentViaMail;
            }
            else
            {
                return Register(email, result.Key);
            }
        }
        return ReturnCode.registrationFail;
    }

    /// <summary>
    /// The email is stored before saving because SaveKeyToFile validates the key against it.
    /// </summary>
    public ReturnCode Register(string email, string registrationKey)
    {
        _email = email;
        IsRegistered = SaveKeyToFile(registrationKey);
        return IsRegistered ? ReturnCode.registrationSuccess : ReturnCode.registrationFail;
    }

    /// <summary>
    /// Full check with expiry enforced against this machine's host, application and version. The
    /// expiry output is discarded.
    /// </summary>
    public bool IsKeyValid(string key, string email)
    {
        return _registrationKeyValidator.IsValid(email, _hostId, _applicationId, _applicationVersion, key, out var expire);
    }

    /// <summary>
    /// Removes only the key in use from the list; other stored keys stay in the file. The file is
    /// rewritten only when that key was actually in the list. IsRegistered is cleared before the
    /// write, so it stays false even if writing throws.
    /// </summary>
    public bool Unregister()
    {
        try
        {
            IsRegistered = false;
            if (_registrationKeyList.Remove(_registrationKey))
            {
                File.WriteAllText(_registrationFilePath, JsonSerializer.Serialize(_registrationKeyList));
            }
            _registrationKey = string.Empty;
            return true;
        }
        catch (Exception ex)
        {
            Logger.LogWarning("Unable to modify registration file. Exception: " + ex.Message);
            return false;
        }
    }

    public List<string> GetRegistrationKeyList()
    {
        return new List<string>(_registrationKeyList);
    }

    /// <summary>
    /// Scans keys in file order. Each key is first read without the expiry check, then filtered by
    /// host, application and version. The first match that also passes IsKeyValid is returned.
    /// </summary>
    private bool LoadRegistrationKeys()
    {
        if (!File.Exists(_registrationFilePath))
        {
            return false;
        }
        try
        {
            var data = File.ReadAllText(_registrationFilePath);
            var keyList = JsonSerializer.Deserialize<List<string>>(data);
            if (keyList is null)
            {
                _registrationKeyList.Clear();
                return false;
            }
            _registrationKeyList = keyList.ToList();    // copy just in case..
            string info = String.Empty;
            // info and prio keep the email from the closest partial match, so Email can be shown
            // even when no key fits fully. prio 1 means the host matched; prio 2 means host and
            // application matched. Example: a key for this host with another version sets prio 2
            // and its email, and a later key that matches only the host cannot replace it.
            int prio = 0;
            foreach (var key in _registrationKeyList)
            {
                if (_registrationKeyValidator.GetRegistrationKeyInfo(key, out var hostId, out var appId, out var version, out var mail, out var date))
                {
                    if (hostId != _hostId)
                    {
                        continue;
                    }
                    if (!string.IsNullOrEmpty(mail) && prio < 1)
                    {
                        prio = 1;
                        info = mail;
                    }
                    if (appId != _applicationId)
                    {
                        continue;
                    }
                    if (!string.IsNullOrEmpty(mail) && prio < 2)
                    {
                        prio = 2;
                        info = mail;
                    }
                    if (version != _applicationVersion)
                    {
                        continue;
                    }
                    // A full match's non-empty email replaces any partial-match email.
                    if (!string.IsNullOrEmpty(mail))
                    {
                        info = mail;
                    }
                    // The matching key's state is stored before the expiry-enforcing check. If
                    // that check fails, these fields stay set while the loop moves on to the next
                    // key.
                    _email = info;
                    IsRegistered = true;
                    _registrationKey = key;
                    _expiryDate = date;
                    if (IsKeyValid(key, _email))
                    {
                        return true;
                    }
                }
            }
            // No key passed, so Email falls back to the best partial-match email, or to empty.
            _email = info;
            return false;
        }
        catch (Exception ex)
        {
            Logger.LogWarning("Unable to read registration data. Exception: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Builds machine@domain, preferring USERDNSDOMAIN over the user's domain name. Example:
    /// machine PC1, no USERDNSDOMAIN and user domain WORK give PC1@WORK. Without a machine name the
    /// id starts as UnknownHost. If reading the environment throws, UnknownHost is returned as is.
    /// </summary>
    private string GetHostId()
    {
        string hostId = "UnknownHost";
        try
        {
            string domain = "";
            string host = Environment.MachineName;
            domain = Environment.GetEnvironmentVariable("USERDNSDOMAIN");
            if (String.IsNullOrEmpty(domain))
            {
                domain = Environment.UserDomainName;
            }
            if (!String.IsNullOrEmpty(host))
            {
                hostId = host;
            }
            if (!String.IsNullOrEmpty(domain))
            {
                hostId += "@" + domain;
            }
        }
        catch (Exception ex)
        {
            Logger.LogWarning("Unable to obtain hostId. Exception: " + ex.Message);
        }    
        return hostId;
    }

    /// <summary>
    /// Validates against the stored email and this machine's ids, and writes the resulting expiry
    /// into _expiryDate even on failure. A key already in the list returns true without rewriting
    /// the file or becoming the current key.
    /// </summary>
    private bool SaveKeyToFile(string key)
    {
        try
        {
            if (!_registrationKeyValidator.IsValid(_email, _hostId, _applicationId, _applicationVersion, key, out _expiryDate))
            {
                Logger.LogWarning("RegisterKey did not pass validation");
                return false;
            }
            else if (_registrationKeyList.Contains(key))
            {
                Logger.LogInformation("Registration key already saved");
                return true;
            }
            else
            {
                _registrationKeyList.Add(key);
            }
            string? folder = Path.GetDirectoryName(_registrationFilePath);
            if (folder is null)
            {
                return false;
            }
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }
            File.WriteAllText(_registrationFilePath, JsonSerializer.Serialize(_registrationKeyList));
            _registrationKey = key;
            return true;
        }
        catch (Exception ex)
        {
            Logger.LogWarning("Exception: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Posts the registration info as JSON and maps the response status to a RegistrationResult. A
    /// non-success HTTP status, an unknown or missing status, or any exception yields null.
    /// </summary>
    private static async Task<RegistrationResult?> RegisterWithHostAsync(RegistrationInfo info)
    {
        using var handler = new HttpClientHandler();
        using var client = new HttpClient(handler);
        var jsonPostData = JsonSerializer.Serialize(info);
        var content = new StringContent(jsonPostData, Encoding.UTF8, "application/json");

        try
        {
            var response = await client.PostAsync($"https://{host}/api/v1/register", content);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }
            var responseString = await response.Content.ReadAsStringAsync();
            var root = JsonSerializer.Deserialize<RegistrationResponse>(responseString);
            Logger.LogInformation($"Application {root?.Status}");
            switch (root?.Status)
            {
                case "registered":
                    return new RegistrationResult(root.RegistrationKey, RegistrationResult.Response.RegisteredWithKey);
                case "already_registered":
                    return new RegistrationResult(root.RegistrationKey, RegistrationResult.Response.AlreadyRegistered);
                case "registered_and_mailed":
                    return new RegistrationResult(root.RegistrationKey, RegistrationResult.Response.RegisteredWithMail);
            }
            return null;

        }
        catch
        {
            return null;
        }
    }

    public event Action<bool>? RegisterEvent;
    public string Email => _email;
    public DateTime? ExpiryDate => _expiryDate;
    /// <summary>
    /// The setter raises RegisterEvent on every assignment, even when the value does not change.
    /// </summary>
    public bool IsRegistered
    {
        get => _isRegistered;
        private set
        {
            _isRegistered = value;
            RegisterEvent?.Invoke(_isRegistered);
        }
    }
    public string RegistrationInfoAsText => $"{_hostId}|{_applicationId}|{_applicationVersion}";
    public RegistrationKeyValidator RegistrationKeyValidator => _registrationKeyValidator;

    public enum ReturnCode
    {
        registrationFail,
        registrationSuccess,
        registrationWillBeSentViaMail
    }
}

/// <summary>
/// Request body sent to the server; the attributes fix the JSON property names.
/// </summary>
internal class RegistrationInfo
{
    [JsonPropertyName("HostId")]
    public string HostId { get; set; } = string.Empty;
    [JsonPropertyName("Email")]
    public string Email { get; set; } = string.Empty;
    [JsonPropertyName("ApplicationId")]
    public string ApplicationId { get; set; } = string.Empty;
    [JsonPropertyName("ApplicationVersion")]
    public string ApplicationVersion { get; set; } = string.Empty;
}

internal class RegistrationResponse
{
    [JsonPropertyName("status")]
    public string Status { get; set; } = string.Empty;
    [JsonPropertyName("registrationKey")]
    public string RegistrationKey { get; set; } = string.Empty;
}

public class RegistrationResult
{

    public RegistrationResult(string key, Response result)
    {
        Key = key;
        Result = result;
    }

    public string Key { get; set; }

    public enum Response
    {
        RegisterFailed,
        RegisteredWithKey,
        AlreadyRegistered,
        RegisteredWithMail
    }
    public Response Result { get; set; }
}
