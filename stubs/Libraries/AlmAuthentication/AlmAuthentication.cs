// Stand-in for Microsoft.Alm.Authentication (Git Credential Manager for Windows 1.x), which NuGet does not serve
// here. The members CredentialStore and GitAuth use: a secret store that keeps credentials and tokens, by namespace
// and target URI, in a JSON file under the user's application data (SecretFile), and the basic-credential front end.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace Microsoft.Alm.Authentication
{
    public sealed class TargetUri
    {
        private readonly string _uri;
        public TargetUri(string targetUri) { _uri = targetUri ?? throw new ArgumentNullException(nameof(targetUri)); }
        public override string ToString() => _uri;
    }

    public class Credential
    {
        public Credential(string username, string password) { Username = username; Password = password; }
        public string Username { get; }
        public string Password { get; }
    }

    /// <summary>
    /// Only Refresh is defined here, while the library's enum has more kinds, such as Access.
    /// </summary>
    public enum TokenType { Refresh }

    public class Token
    {
        public Token(string value, TokenType type) { Value = value; Type = type; }
        public string Value { get; }
        public TokenType Type { get; }
    }

    public interface ICredentialStore
    {
        bool ReadCredentials(TargetUri targetUri, out Credential credentials);
        void WriteCredentials(TargetUri targetUri, Credential credentials);
        bool DeleteCredentials(TargetUri targetUri);
    }

    public interface ITokenStore
    {
        bool ReadToken(TargetUri targetUri, out Token token);
        void WriteToken(TargetUri targetUri, Token token);
        bool DeleteToken(TargetUri targetUri);
    }

    public abstract class Secret
    {
        /// <summary>Builds the entry name of a target in a namespace.</summary>
        public delegate string UriNameConversion(TargetUri targetUri, string @namespace);
    }

    /// <summary>Credentials and tokens of one namespace; entries are named by the given conversion.</summary>
    public sealed class SecretStore : Secret, ICredentialStore, ITokenStore
    {
        private readonly string _namespace;
        private readonly UriNameConversion _nameOf;

        public SecretStore(string @namespace, UriNameConversion uriNameConversion)
        {
            _namespace = @namespace;
            _nameOf = uriNameConversion;
        }

        private string Name(TargetUri targetUri) => _nameOf(targetUri, _namespace);

        /// <summary>
        /// Entries are read from and written to a JSON file, unlike the library's SecretStore,
        /// which keeps them in the Windows Credential Manager.
        /// </summary>
        public bool ReadCredentials(TargetUri targetUri, out Credential credentials)
        {
            var entry = SecretFile.Read(_namespace, Name(targetUri));
            credentials = entry != null && entry.TryGetValue("username", out var user) ? new Credential(user, entry["password"]) : null;
            return credentials != null;
        }

        public void WriteCredentials(TargetUri targetUri, Credential credentials) =>
            SecretFile.Write(_namespace, Name(targetUri), new Dictionary<string, string> { ["username"] = credentials.Username, ["password"] = credentials.Password });

        public bool DeleteCredentials(TargetUri targetUri) => SecretFile.Delete(_namespace, Name(targetUri));

        public bool ReadToken(TargetUri targetUri, out Token token)
        {
            var entry = SecretFile.Read(_namespace, Name(targetUri));
            token = entry != null && entry.TryGetValue("token", out var value) ? new Token(value, (TokenType)Enum.Parse(typeof(TokenType), entry["type"])) : null;
            return token != null;
        }

        public void WriteToken(TargetUri targetUri, Token token) =>
            SecretFile.Write(_namespace, Name(targetUri), new Dictionary<string, string> { ["token"] = token.Value, ["type"] = token.Type.ToString() });

        public bool DeleteToken(TargetUri targetUri) => SecretFile.Delete(_namespace, Name(targetUri));
    }

    public class BasicAuthentication
    {
        private readonly ICredentialStore _store;
        public BasicAuthentication(ICredentialStore credentialStore) { _store = credentialStore; }
        public bool GetCredentials(TargetUri targetUri, out Credential credentials) => _store.ReadCredentials(targetUri, out credentials);
        public void SetCredentials(TargetUri targetUri, Credential credentials) => _store.WriteCredentials(targetUri, credentials);
        public void DeleteCredentials(TargetUri targetUri) => _store.DeleteCredentials(targetUri);
    }

    /// <summary>
    /// The file behind the secret stores: one JSON file per namespace,
    /// {ApplicationData}/SecretStore/{namespace}.json, mapping entry names to their fields.
    /// </summary>
    internal static class SecretFile
    {
        private static readonly object _lock = new object();

        private static string PathOf(string @namespace) =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SecretStore", @namespace + ".json");

        private static Dictionary<string, Dictionary<string, string>> Load(string path) =>
            File.Exists(path) ? JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(path)) : new Dictionary<string, Dictionary<string, string>>();

        public static Dictionary<string, string> Read(string @namespace, string name)
        {
            lock (_lock)
                return Load(PathOf(@namespace)).TryGetValue(name, out var entry) ? entry : null;
        }

        public static void Write(string @namespace, string name, Dictionary<string, string> entry)
        {
            lock (_lock)
            {
                var path = PathOf(@namespace);
                var all = Load(path);
                all[name] = entry;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, JsonConvert.SerializeObject(all, Formatting.Indented));
            }
        }

        public static bool Delete(string @namespace, string name)
        {
            lock (_lock)
            {
                var path = PathOf(@namespace);
                var all = Load(path);
                if (!all.Remove(name))
                    return false;
                File.WriteAllText(path, JsonConvert.SerializeObject(all, Formatting.Indented));
                return true;
            }
        }
    }
}
