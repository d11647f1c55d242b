// Stand-in for Git Credential Manager Core 2.0 (Microsoft.Git.CredentialManager, .Commands, .Interop.Windows), which
// NuGet does not serve here. The members GcmHelper and the OAuth2 host providers use: the command context pieces,
// settings read from the environment and Git's configuration, the provider registry, the "get" command, an HTTP
// proxy from the settings.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace Microsoft.Git.CredentialManager
{
    public abstract class DisposableObject : IDisposable
    {
        private bool _disposed;
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            ReleaseManagedResources();
        }
        protected virtual void ReleaseManagedResources() { }
    }

    public interface ICommandContext
    {
        ISettings Settings { get; }
        IStandardStreams Streams { get; }
        ISessionManager SessionManager { get; }
        IHttpClientFactory HttpClientFactory { get; }
    }

    public interface IStandardStreams
    {
        TextReader In { get; }
        TextWriter Out { get; }
        TextWriter Error { get; }
    }

    public interface ITrace : IDisposable { }
    public interface ITerminal { }
    public interface IFileSystem { }

    public interface ISessionManager
    {
        /// <summary>True when the process may show windows to the user.</summary>
        bool IsDesktopSession { get; }
    }

    public interface ISystemPrompts
    {
        string ParentWindowId { get; set; }
    }

    public interface IEnvironment
    {
        string GetEnvironmentVariable(string name);
    }

    public interface ICredential
    {
        string Account { get; }
        string Password { get; }
    }

    public interface ICredentialStore { }

    public enum GitConfigurationLevel { All }

    public delegate bool GitConfigurationEnumerationCallback(string name, string value);

    public interface IGitConfiguration
    {
        bool TryGet(string name, out string value);
    }

    public interface IGit
    {
        IGitConfiguration GetConfiguration(GitConfigurationLevel level);
    }

    public interface ISettings : IDisposable
    {
        string CredentialNamespace { get; }
        string ParentWindowId { get; }
        bool IsCertificateVerificationEnabled { get; }
        /// <summary>The proxy address from http.proxy, or null for none.</summary>
        Uri ProxyAddress { get; }
    }

    public interface IHttpClientFactory
    {
        HttpClient CreateClient();
    }

    /// <summary>
    /// Tracing does nothing in this stub: it has only an empty Dispose, whereas GCM's Trace writes
    /// messages to the listeners attached to it.
    /// </summary>
    public class Trace : ITrace
    {
        public void Dispose() { }
    }

    /// <summary>Settings from the environment (GIT_SSL_NO_VERIFY, GCM_MODAL_PARENTHWND) and Git's configuration (credential.namespace, http.sslVerify, http.proxy).</summary>
    public class Settings : ISettings
    {
        private readonly IEnvironment _environment;
        private readonly IGitConfiguration _config;

        public Settings(IEnvironment environment, IGit git)
        {
            _environment = environment;
            _config = git.GetConfiguration(GitConfigurationLevel.All);
        }

        private string Config(string name) => _config.TryGet(name, out var value) && !string.IsNullOrWhiteSpace(value) ? value.Trim() : null;

        private static bool IsFalse(string value) => value != null && new[] { "false", "no", "off", "0" }.Contains(value.ToLowerInvariant());

        public string CredentialNamespace => Config("credential.namespace") ?? "git";
        public string ParentWindowId => _environment.GetEnvironmentVariable("GCM_MODAL_PARENTHWND");
        /// <summary>Off when http.sslVerify is false or GIT_SSL_NO_VERIFY is set to anything but false.</summary>
        public bool IsCertificateVerificationEnabled
        {
            get
            {
                var noVerify = _environment.GetEnvironmentVariable("GIT_SSL_NO_VERIFY");
                return !IsFalse(Config("http.sslVerify")) && (string.IsNullOrEmpty(noVerify) || IsFalse(noVerify));
            }
        }
        public Uri ProxyAddress
        {
            get
            {
                var proxy = Config("http.proxy");
                if (proxy == null) return null;
                // Git takes a bare host[:port] as an HTTP proxy.
                return Uri.TryCreate(proxy.Contains("://") ? proxy : "http://" + proxy, UriKind.Absolute, out var uri) ? uri : null;
            }
        }
        public void Dispose() { }
    }

    public class HttpClientFactory
    {
        private readonly ISettings _settings;

        /// <summary>
        /// The trace and streams arguments are ignored. This stub offers no CreateClient and does
        /// not implement IHttpClientFactory, unlike GCM's HttpClientFactory, which builds the
        /// HttpClient instances GCM sends its requests with.
        /// </summary>
        public HttpClientFactory(ITrace trace, ISettings settings, IStandardStreams streams) { _settings = settings; }

        /// <summary>A proxy from the settings; user and password in the address become its credentials.</summary>
        public bool TryCreateProxy(out IWebProxy proxy)
        {
            var address = _settings.ProxyAddress;
            if (address == null)
            {
                proxy = null;
                return false;
            }
            var webProxy = new WebProxy(new UriBuilder(address) { UserName = "", Password = "" }.Uri);
            var userInfo = address.UserInfo.Split(new[] { ':' }, 2);
            if (userInfo[0].Length > 0)
                webProxy.Credentials = new NetworkCredential(Uri.UnescapeDataString(userInfo[0]), userInfo.Length > 1 ? Uri.UnescapeDataString(userInfo[1]) : "");
            proxy = webProxy;
            return true;
        }
    }

    /// <summary>The key=value lines Git hands a credential helper (protocol, host, path, username).</summary>
    public class InputArguments
    {
        private readonly IDictionary<string, string> _values;
        public InputArguments(IDictionary<string, string> values) { _values = values; }
        private string Get(string key) => _values.TryGetValue(key, out var value) ? value : null;
        public string Protocol => Get("protocol");
        public string Host => Get("host");
    }

    public interface IHostProvider : IDisposable
    {
        bool IsSupported(InputArguments input);
        Task<ICredential> GetCredentialAsync(InputArguments input);
    }

    public interface IHostProviderRegistry : IDisposable
    {
        void Register(params IHostProvider[] hostProviders);
        Task<IHostProvider> GetProviderAsync(InputArguments input);
    }

    public class HostProviderRegistry : IHostProviderRegistry
    {
        private readonly List<IHostProvider> _providers = new List<IHostProvider>();

        /// <summary>
        /// The context is ignored, and providers are matched only in the order they were
        /// registered. No configured provider choice is read, unlike GCM's registry, which also
        /// honours the credential.provider setting.
        /// </summary>
        public HostProviderRegistry(ICommandContext context) { }

        public void Register(params IHostProvider[] hostProviders) => _providers.AddRange(hostProviders);

        /// <summary>The first registered provider that serves the request.</summary>
        public Task<IHostProvider> GetProviderAsync(InputArguments input) =>
            Task.FromResult(_providers.FirstOrDefault(p => p.IsSupported(input)) ?? throw new Exception("No host provider available to service this request."));

        public void Dispose()
        {
            foreach (var provider in _providers)
                provider.Dispose();
            _providers.Clear();
        }
    }
}

namespace Microsoft.Git.CredentialManager.Commands
{
    /// <summary>git credential get: reads the request from standard input, asks the provider for the host and writes the credential out.</summary>
    public class GetCommand
    {
        private readonly IHostProviderRegistry _registry;

        public GetCommand(IHostProviderRegistry hostProviderRegistry) { _registry = hostProviderRegistry; }

        public async Task ExecuteAsync(ICommandContext context, string[] args)
        {
            if (args.Length == 0 || args[0] != "get")
                throw new ArgumentException("Not a get request.", nameof(args));
            var values = new Dictionary<string, string>();
            string line;
            var reader = context.Streams.In;
            while (!string.IsNullOrEmpty(line = reader.ReadLine()))
            {
                var eq = line.IndexOf('=');
                if (eq > 0)
                    values[line.Substring(0, eq)] = line.Substring(eq + 1);
            }
            var input = new InputArguments(values);
            var provider = await _registry.GetProviderAsync(input).ConfigureAwait(false);
            await ExecuteInternalAsync(context, input, provider).ConfigureAwait(false);
        }

        protected virtual async Task ExecuteInternalAsync(ICommandContext context, InputArguments input, IHostProvider provider)
        {
            var credential = await provider.GetCredentialAsync(input).ConfigureAwait(false);
            var output = context.Streams.Out;
            output.WriteLine("username=" + credential.Account);
            output.WriteLine("password=" + credential.Password);
            output.Flush();
        }
    }
}

namespace Microsoft.Git.CredentialManager.Interop.Windows
{
    public class WindowsFileSystem : IFileSystem { }

    public class WindowsTerminal : ITerminal
    {
        public WindowsTerminal(ITrace trace) { }
    }

    /// <summary>A desktop session is one on Windows in which the process can show windows.</summary>
    public class WindowsSessionManager : ISessionManager
    {
        public bool IsDesktopSession => Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.UserInteractive;
    }

    public class WindowsSystemPrompts : ISystemPrompts
    {
        public string ParentWindowId { get; set; }
    }

    public class WindowsEnvironment : IEnvironment
    {
        public WindowsEnvironment(IFileSystem fileSystem) { }
        public string GetEnvironmentVariable(string name) => Environment.GetEnvironmentVariable(name);
    }

    /// <summary>The credential store GCM's providers would keep credentials in; the add-in keeps its own (CredentialStore.cs).</summary>
    public class WindowsCredentialManager : ICredentialStore
    {
        /// <summary>
        /// The namespace is ignored and nothing is stored, unlike GCM's WindowsCredentialManager,
        /// which keeps credentials in the Windows Credential Manager under that namespace.
        /// </summary>
        public WindowsCredentialManager(string @namespace) { }
    }
}

namespace Microsoft.AzureRepos
{
    using Microsoft.Git.CredentialManager;

    /// <summary>Azure Repos (dev.azure.com, *.visualstudio.com) over HTTPS. Its own Microsoft account sign-in is interactive and refused here.</summary>
    public class AzureReposHostProvider : IHostProvider
    {
        public AzureReposHostProvider(ICommandContext context) { }

        public bool IsSupported(InputArguments input)
        {
            var host = input.Host ?? "";
            if (!host.Equals("dev.azure.com", StringComparison.OrdinalIgnoreCase) && !host.EndsWith(".visualstudio.com", StringComparison.OrdinalIgnoreCase))
                return false;
            if (string.Equals(input.Protocol, "http", StringComparison.OrdinalIgnoreCase))
                throw new Exception("Unencrypted HTTP is not supported for Azure Repos. Ensure the repository remote URL is using HTTPS.");
            return string.Equals(input.Protocol, "https", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// This stub always throws, so it never returns a credential. GCM's Azure Repos provider
        /// instead signs the user in and returns a credential for the repository.
        /// </summary>
        public Task<ICredential> GetCredentialAsync(InputArguments input) =>
            throw new Exception("User cancelled the authentication prompt.");

        public void Dispose() { }
    }
}
