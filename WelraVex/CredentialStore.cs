/*
 * Stores and retrieves git credentials and tokens per URL through two back ends that share one
 * private interface: the Windows credential vault via Microsoft.Alm.Authentication, and a JSON
 * file whose secrets are encrypted with DPAPI. The static methods at the bottom pick each back end
 * once, when the class is first used, from the current settings. The back end the setting excludes
 * is replaced by a disabled manager. Saves try the vault first and fall back to the file when the
 * vault throws. Loads ask the vault first and read the file only when the vault returns null, and
 * clearing deletes from both.
 */
using Microsoft.Alm.Authentication;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using WelraVex.Extensions;

namespace WelraVex
{
    /// <summary>
    /// We expose certain functions of what we need from Microsoft.Alm.Authentication DLL so the users don't need to install the Microsoft Git Credential Manager
    /// See:
    /// https://github.com/Microsoft/Git-Credential-Manager-for-Windows
    ///
    /// Implementation taken from:
    /// https://github.com/Microsoft/Git-Credential-Manager-for-Windows/blob/master/Source/Core/Program.cs
    /// </summary>
    internal static class CredentialStore
    {
        /// <summary>
        /// Shared contract of the three managers. Loads return null when nothing is stored, which
        /// the facade's ?? chains rely on to move on to the next store.
        /// </summary>
        private interface ICredentialManager
        {
            void SaveCredentials(string url, Credential credential);

            Credential LoadCredentials(string url);

            void DeleteCredentials(string url);

            void SaveToken(string url, string token, TokenType type);

            string LoadToken(string url);

            void DeleteToken(string url);
        }

        /// <summary>
        /// Backs onto the OS credential vault. Every call builds a fresh SecretStore, so no state
        /// is held between calls.
        /// </summary>
        private class WindowsCredentialManager : ICredentialManager
        {
            private static ITokenStore GetTokenStore()
            {
                // Token entries use the "welravex-oauth" namespace and basic credentials use
                // "welravex-git", so the two kinds of secret never overwrite each other in the
                // vault.
                return new SecretStore("welravex-oauth", uriNameConversion: new Microsoft.Alm.Authentication.Secret.UriNameConversion((TargetUri targetUri, string ns) =>
                {
                    // The entry name comes only from the namespace and the URI text, so looking up
                    // the same URL string again finds the same entry.
                    return $"{ns}:{targetUri}";
                }));
             }

            private static BasicAuthentication GetBasicAuthentication()
            {
                return new BasicAuthentication(new SecretStore("welravex-git", uriNameConversion: new Microsoft.Alm.Authentication.Secret.UriNameConversion((TargetUri targetUri, string ns) =>
                {
                    return $"{ns}:{targetUri}";
                })));
            }
            public void SaveCredentials(string url, Credential credentials) => GetBasicAuthentication().SetCredentials(new TargetUri(url), credentials);

            public Credential LoadCredentials(string url)
            {
                // GetCredentials reports success through its return value; a miss is turned into
                // null to match the interface.
                if (GetBasicAuthentication().GetCredentials(new TargetUri(url), out Credential credentials))
                    return credentials;

                return null;
            }

            public void DeleteCredentials(string url)
            {
                var targetUri = new TargetUri(url);
                // Deleting credentials also removes any token for the same URL, so LoadToken for
                // that URL returns null afterwards.
                GetBasicAuthentication().DeleteCredentials(targetUri);
                GetTokenStore().DeleteToken(targetUri);
            }

            public void SaveToken(string url, string token, TokenType type)
            {
                GetTokenStore().WriteToken(new TargetUri(url), new Token(token, type));
            }

            public string LoadToken(string url)
            {
                if (!GetTokenStore().ReadToken(new TargetUri(url), out Token token))
                    return null;

                return token.Value;
            }

            public void DeleteToken(string url)
            {
                GetTokenStore().DeleteToken(new TargetUri(url));
            }
        }

        /// <summary>
        /// Keeps every entry in one JSON file under the settings directory. Each operation loads
        /// the whole file, changes one dictionary entry and writes the whole file back, so nothing
        /// is cached in memory between calls.
        /// </summary>
        private class DpapiCredentialManager : ICredentialManager
        {
            [System.Reflection.Obfuscation(Exclude = false, Feature = "-rename")]
            private class StoredData
            {
                /// <summary>
                /// Encrypt a string using DPAPI and return the value base64-encoded.
                /// </summary>
                static string Encrypt(string plainText) =>
                    Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(plainText), null, DataProtectionScope.CurrentUser));

                /// <summary>
                /// Decrypt a base64-ed string using DPAPI and return the value as plain text.
                /// </summary>
                static string Decrypt(string encryptedBase64)
                {
                    // CurrentUser scope means only the same Windows user account can unprotect
                    // these bytes; data protected under another account makes Unprotect throw
                    // here.
                    var encrypted = ProtectedData.Unprotect(Convert.FromBase64String(encryptedBase64), null, DataProtectionScope.CurrentUser);
                    return Encoding.UTF8.GetString(encrypted);
                }

                public static StoredData Load()
                {
                    // A missing file yields a store with both dictionaries empty, so first-time
                    // loads return null rather than throwing.
                    if (!File.Exists(_filePath))
                        return new StoredData();

                    // Newtonsoft fills the records through their positional constructors, matching
                    // JSON property names to the parameter names.
                    return JsonConvert.DeserializeObject<StoredData>(File.ReadAllText(_filePath));
                }

                public void Save()
                {
                    // Only the public instance properties are written (Version and both
                    // dictionaries); the static file path is not serialised.
                    File.WriteAllText(_filePath, JsonConvert.SerializeObject(this));
                }

                public int Version { get; set; } = 1;
                private static readonly string _filePath = Path.Combine(Common.SettingsDir, "dpapi_store");

                /// <summary>
                /// Keyed by the exact URL string passed in, with the default case-sensitive
                /// comparer, so URLs differing only by case or a trailing slash get separate
                /// entries.
                /// </summary>
                public Dictionary<string, StoredCredential> Credentials { get; set; } = new Dictionary<string, StoredCredential>();
                public Dictionary<string, StoredToken> Tokens { get; set; } = new Dictionary<string, StoredToken>();

                /// <summary>
                /// Username and password are encrypted separately, each stored as base64 of the
                /// DPAPI output. The nested records can call the outer class's private Encrypt and
                /// Decrypt because nested types see private members.
                /// </summary>
                public record StoredCredential(String EncryptedUsername, String EncryptedPassword)
                {
                    public Credential ToCredential()
                    {
                        return new Credential(
                                Decrypt(EncryptedUsername),
                                Decrypt(EncryptedPassword)
                            );
                    }


                    public static StoredCredential FromCredential(Credential credential)
                    {
                        return new StoredCredential(
                            Encrypt(credential.Username),
                            Encrypt(credential.Password)
                            );
                    }
                }
                /// <summary>
                /// The token type is kept unencrypted; only the value goes through DPAPI.
                /// </summary>
                public record StoredToken(string EncryptedValue, TokenType Type)
                {
                    public string ToValue() => Decrypt(EncryptedValue);

                    public static StoredToken FromTokenValue(string tokenValue, TokenType type)
                        => new(Encrypt(tokenValue), type);
                }
            }



            /// <summary>
            /// Assigning through the indexer replaces any earlier credential stored under the same
            /// URL.
            /// </summary>
            public void SaveCredentials(string url, Credential credential)
            {
                var data = StoredData.Load();
                data.Credentials[url] = StoredData.StoredCredential.FromCredential(credential);
                data.Save();
            }

            public Credential LoadCredentials(string url)
            {
                var data = StoredData.Load();
                if (!data.Credentials.ContainsKey(url))
                    return null;
                return data.Credentials[url].ToCredential();
            }

            /// <summary>
            /// The file is rewritten only when an entry was actually removed.
            /// </summary>
            public void DeleteCredentials(string url)
            {
                var data = StoredData.Load();

                if (data.Credentials.ContainsKey(url))
                {
                    data.Credentials.Remove(url);
                    data.Save();
                }
            }

            public void SaveToken(string url, string token, TokenType type)
            {
                var data = StoredData.Load();
                data.Tokens[url] = StoredData.StoredToken.FromTokenValue(token, type);
                data.Save();
            }

            public string LoadToken(string url)
            {
                var data = StoredData.Load();
                if (!data.Tokens.ContainsKey(url))
                    return null;
                return data.Tokens[url].ToValue();
            }

            public void DeleteToken(string url)
            {
                var data = StoredData.Load();

                if (data.Tokens.ContainsKey(url))
                {
                    data.Tokens.Remove(url);
                    data.Save();
                }
            }
        }

        /// <summary>
        /// Used for the back end the settings exclude. Saves throw, so the facade's fallback or its
        /// caller sees the failure. Loads return null, so the ?? chains move on, and deletes do
        /// nothing.
        /// </summary>
        private class DisabledCredentialManager : ICredentialManager
        {
            string _name;
            public DisabledCredentialManager(string name)
            {
                _name = name;
            }
            public void SaveCredentials(string url, Credential credential) { throw new InvalidOperationException($"{_name} is disabled"); }

            public Credential LoadCredentials(string url) { return null; }

            public void DeleteCredentials(string url) { }

            public void SaveToken(string url, string token, TokenType type) { throw new InvalidOperationException($"{_name} is disabled"); }

            public string LoadToken(string url) { return null; }

            public void DeleteToken(string url) { }
        }

        /// <summary>
        /// Both fields are set once when the class is first used, so a later settings change has no
        /// effect here until the process restarts. With DPAPI selected the vault is disabled, with
        /// WCM selected the file is disabled, and any other value keeps both active.
        /// </summary>
        private static readonly ICredentialManager _wcm = Settings.CurrentSettings.CredentialStore == Settings.CredentialStore_Type.DPAPI ? new DisabledCredentialManager("Windows Credential Manager") : new WindowsCredentialManager();
        private static readonly ICredentialManager _dpapi = Settings.CurrentSettings.CredentialStore == Settings.CredentialStore_Type.WCM ? new DisabledCredentialManager("DPAPI Credential Manager") : new DpapiCredentialManager();

        internal static void Save(string url, LibGit2Sharp.SecureUsernamePasswordCredentials creds)
        {
            // Converts to the library's Credential type with the password as a plain string, which
            // both back ends take.
            var cred = new Credential(creds.Username, creds.Password.ToInsecureString());

            try
            {
                // With DPAPI selected, the disabled vault throws InvalidOperationException, a
                // warning is logged and the credential goes to the file. With WCM selected and the
                // vault failing, the disabled file manager throws inside the catch, and that
                // exception leaves this method.
                _wcm.SaveCredentials(url, cred);
            }
            catch (Exception ex)
            {
                ExceptionHandler.Warn(ex, "dpapi-fallback", writeToLogFile: true);
                _dpapi.SaveCredentials(url, cred);
            }
        }

        internal static void ClearCredentials(string url)
        {
            // Deletes from every store. Disabled managers ignore these calls, so this works under
            // any setting.
            _wcm.DeleteCredentials(url);
            _wcm.DeleteToken(url);
            _dpapi.DeleteCredentials(url);
            _dpapi.DeleteToken(url);
        }

        internal static LibGit2Sharp.SecureUsernamePasswordCredentials Load(string url)
        {
            // The vault wins when both stores hold a credential for the URL; the file is read only
            // when the vault returns null.
            var cred = _wcm.LoadCredentials(url) ?? _dpapi.LoadCredentials(url);
            if (cred != null)
            {
                return new LibGit2Sharp.SecureUsernamePasswordCredentials
                {
                    Username = cred.Username,
                    Password = cred.Password.ToSecureString()
                };
            }
            return null;
        }


        internal static void SaveToken(string url, string token, TokenType type)
        {
            try
            {
                // Same fallback as Save: a vault failure is logged and the token goes to the file
                // instead.
                _wcm.SaveToken(url, token, type);
            }
            catch (Exception ex)
            {
                ExceptionHandler.Warn(ex, "dpapi-fallback", writeToLogFile: true);
                _dpapi.SaveToken(url, token, type);
            }
        }

        internal static string LoadToken(string url)
        {
            return _wcm.LoadToken(url) ?? _dpapi.LoadToken(url);
        }
    }
}
