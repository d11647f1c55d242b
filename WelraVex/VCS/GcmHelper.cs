/*
 * Gets OAuth credentials for a remote URI by running the Git Credential Manager "get" command
 * inside the process, without a git executable or a real console. The constructor builds a private
 * command context whose standard streams are string buffers, whose git configuration answers only
 * a proxy lookup, and whose HTTP clients carry a product user agent. It then registers four host
 * providers on a registry tied to that context. GetCredentialsAsync writes a request into the
 * input buffer, runs a GetCommand subclass that keeps the provider's credential, and converts it.
 * Provider failures are mapped by message text onto the nested exception types, and Dispose
 * releases the registry and cancels the token handed to three providers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Git.CredentialManager;
using Microsoft.Git.CredentialManager.Commands;
using Microsoft.Git.CredentialManager.Interop.Windows;
using WelraVex.Forms;
using WelraVex.Telemetry;
using WelraVex.VCS.OAuth2;

namespace WelraVex.VCS
{
    internal class GcmHelper : IDisposable
    {
        public class AuthenticationUnhandledException : Exception
        {
            public AuthenticationUnhandledException()
            {
            }

            /// <summary>
            /// Building this exception logs an OAuthError telemetry event with the URI and message,
            /// so the event is recorded even if the instance is never thrown.
            /// </summary>
            public AuthenticationUnhandledException(Uri uri, string logMessageToTelemetry)
            {
                Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.OAuthError,new OAuthProperties(uri){Info = logMessageToTelemetry });
            }
        }

        public class UserCanceledException : Exception
        {
            public UserCanceledException()
            {
            }
        }

        public class NotAuthorizedException : Exception
        {
            public NotAuthorizedException()
            {
            }
        }

        /// <summary>
        /// Fixed git configuration values served to the credential manager in place of a real git
        /// config.
        /// </summary>
        private static class GcmOverrides
        {
            private static string GetGitProxy()
            {
                // The repository object is disposed once the global proxy lookup returns.
                using (var repo = new DummyGitRepo())
                    if (repo.TryGetGlobalProxy(out var url))
                    {
                        return url.ToString();
                    }
                    else
                    {
                        // With no global proxy the key is still present, so a lookup of http.proxy
                        // succeeds either way.
                        return "";
                    }
            }

            /// <summary>
            /// Filled by the static initializer, so the proxy is read once, when the class is first
            /// used, and later changes to the global git config are not picked up.
            /// </summary>
            public static readonly Dictionary<string, string> GitConfig = new Dictionary<string, string>
                                                                          {
                                                                              { "http.proxy", GetGitProxy() },
                                                                          };
        }

        /// <summary>
        /// Builds each service after the ones it depends on: Environment takes FileSystem, Terminal
        /// takes Trace, Settings takes Environment and Git, the credential store takes the settings
        /// namespace, and the HTTP factory takes trace, settings and streams.
        /// </summary>
        private class WelraVexContext : DisposableObject, ICommandContext
        {
            public WelraVexContext()
            {
                Streams = new StringStreams();
                Trace = new Trace();
                FileSystem = new WindowsFileSystem();
                SessionManager = new WindowsSessionManager();
                SystemPrompts = new WindowsSystemPrompts();
                Environment = new WindowsEnvironment(FileSystem);
                Terminal = new WindowsTerminal(Trace);
                // Git is set by its property initializer, which runs before this constructor body,
                // so it is already a NoGit here.
                Settings = new Microsoft.Git.CredentialManager.Settings(Environment, Git);
                CredentialStore = new WindowsCredentialManager(Settings.CredentialNamespace);
                HttpClientFactory = new WelraVexHttpClientFactory(Trace, Settings, Streams);
                SystemPrompts.ParentWindowId = Settings.ParentWindowId;
            }

            public ISettings Settings { get; }
            public IStandardStreams Streams { get; }
            public ITerminal Terminal { get; }
            public ISessionManager SessionManager { get; }
            public ITrace Trace { get; }
            public IFileSystem FileSystem { get; }
            public ICredentialStore CredentialStore { get; }
            public IHttpClientFactory HttpClientFactory { get; }
            public IGit Git { get; } = new NoGit();
            public IEnvironment Environment { get; }
            public ISystemPrompts SystemPrompts { get; }


            /// <summary>
            /// Only Settings and Trace are released here; the other services are left to the base
            /// class or nobody.
            /// </summary>
            protected override void ReleaseManagedResources()
            {
                Settings?.Dispose();
                Trace?.Dispose();
                base.ReleaseManagedResources();
            }


            /// <summary>
            /// In-memory standard streams: the request text goes into In, and anything written to
            /// Out or Error collects in the builders.
            /// </summary>
            public class StringStreams : IStandardStreams
            {
                public string In { get; set; } = string.Empty;
                public StringBuilder Out { get; set; } = new StringBuilder();
                public StringBuilder Error { get; set; } = new StringBuilder();

                public string NewLine { get; set; } = "\n";

                /// <summary>
                /// Each read creates a new reader over the current In string, so setting In just
                /// before running a command is what the command reads.
                /// </summary>
                TextReader IStandardStreams.In => new StringReader(In);
                /// <summary>
                /// The writers append to the shared builders, so output from successive commands
                /// accumulates rather than replacing earlier text.
                /// </summary>
                TextWriter IStandardStreams.Out => new StringWriter(Out) { NewLine = NewLine };
                TextWriter IStandardStreams.Error => new StringWriter(Error) { NewLine = NewLine };
            }
        }

        /// <summary>
        /// Stands in for a git process: every configuration level gets a fresh configuration that
        /// ignores writes and returns empty lists.
        /// </summary>
        private class NoGit : IGit
        {
            public IGitConfiguration GetConfiguration(GitConfigurationLevel level)
            {
                return new NoGitProcessConfiguration();
            }

            public class NoGitProcessConfiguration : IGitConfiguration
            {
                public void Add(string name, string value)
                {
                }

                public void Enumerate(GitConfigurationEnumerationCallback cb)
                {
                }

                public IEnumerable<string> GetAll(string name)
                {
                    return new List<string>();
                }

                public IEnumerable<string> GetRegex(string nameRegex, string valueRegex)
                {
                    return new List<string>();
                }

                public void ReplaceAll(string nameRegex, string valueRegex, string value)
                {
                }

                public void Set(string name, string value)
                {
                }

                public bool TryGet(string name, out string value)
                {
                    // Only names present in GcmOverrides resolve, so http.proxy is found and any
                    // other name returns false.
                    return GcmOverrides.GitConfig.TryGetValue(name, out value);
                }

                public void Unset(string name)
                {
                }

                public void UnsetAll(string name, string valueRegex)
                {
                }
            }
        }

        /// <summary>
        /// Uses the credential manager's own factory only to resolve a proxy, then builds the
        /// client itself.
        /// </summary>
        private class WelraVexHttpClientFactory : IHttpClientFactory
        {
            private readonly ISettings _settings;
            private readonly HttpClientFactory _base;

            public WelraVexHttpClientFactory(ITrace trace, ISettings settings, IStandardStreams streams)
            {
                _settings = settings;
                _base = new HttpClientFactory(trace, settings, streams);
            }

            public System.Net.Http.HttpClient CreateClient()
            {
                System.Net.Http.HttpClientHandler handler;

                if (_base.TryCreateProxy(out var proxy))
                {
                    handler = new System.Net.Http.HttpClientHandler
                              {
                                  Proxy = proxy,
                                  UseProxy = true
                              };
                }
                else
                {
                    handler = new System.Net.Http.HttpClientHandler();
                }

                // When the settings turn certificate verification off, this callback accepts every
                // server certificate.
                if (!_settings.IsCertificateVerificationEnabled)
                {
                    handler.ServerCertificateCustomValidationCallback = (req, cert, chain, errors) =>
                                                                        { return true; };
                }


                // A new handler and client are made on each call and returned undisposed.
                System.Net.Http.HttpClient httpClient = new System.Net.Http.HttpClient(handler);
                httpClient.DefaultRequestHeaders.UserAgent.ParseAdd($"WelraVex/{Common.ProductVersion}");

                // Each request from this client asks that cached responses not be used.
                httpClient.DefaultRequestHeaders.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue()
                                                                {
                                                                    NoCache = true
                                                                };

                return httpClient;
            }
        }

        /// <summary>
        /// Replaces the base execution step so the provider's credential is kept in Creds for the
        /// caller to read after ExecuteAsync, instead of being written out.
        /// </summary>
        private class WelraVexGetCommand : GetCommand
        {
            public WelraVexGetCommand(IHostProviderRegistry hostProviderRegistry) : base(hostProviderRegistry)
            {
            }

            /// <summary>
            /// Stays null if the execution step never runs or the provider returns null.
            /// </summary>
            public ICredential Creds { get; private set; }

            protected override async Task ExecuteInternalAsync(ICommandContext context,
                                                               InputArguments        input,
                                                               IHostProvider         provider)
            {
                Creds = await provider.GetCredentialAsync(input);
            }
        }

        private readonly CancellationTokenSource _cancellationTokenSource;
        private readonly IHostProviderRegistry   _providerRegistry;
        private          ICommandContext         Context { get; }

        public GcmHelper(IWin32Window parentWindow, Uri repoUri, string refreshToken = null)
        {
            // The context comes first because the registry and every provider are built on it.
            Context = new WelraVexContext();
            _providerRegistry = new HostProviderRegistry(Context);

            // Created before the providers because the GitLab, Bitbucket and GitHub providers
            // receive its token; the Azure provider receives none.
            _cancellationTokenSource = new CancellationTokenSource();

            _providerRegistry.Register(new WelraVexAzureReposHostProvider(Context, parentWindow, repoUri, refreshToken)
                                     , new WelraVexGitLabReposHostProvider(Context, parentWindow, repoUri, refreshToken, _cancellationTokenSource.Token)
                                     , new WelraVexBitBucketReposHostProvider(Context, parentWindow, repoUri, refreshToken, _cancellationTokenSource.Token)
                                     , new WelraVexGitHubReposHostProvider(Context, parentWindow, repoUri, refreshToken, _cancellationTokenSource.Token)
                                      );
        }

        /// <summary>
        /// Disposes the registry, then cancels the token unless it is already cancelled; a null
        /// source makes the check false and skips the cancel.
        /// </summary>
        public void Dispose()
        {
            _providerRegistry?.Dispose();

            if (_cancellationTokenSource?.IsCancellationRequested == false)
            {
                _cancellationTokenSource.Cancel();
            }
        }

        public async Task<OAuthCredential> GetCredentialsAsync(Uri uri)
        {
            var input = new List<string>
                        {
                            "get",
                            "protocol=" + uri.Scheme,
                            "host=" + uri.Host
                        };

            // Context is only ever set to a WelraVexContext, whose Streams is a StringStreams, so
            // this branch is taken in practice.
            if (Context.Streams is WelraVexContext.StringStreams stream)
            {
                // In is shared state on the context, so each call replaces the previous request;
                // the same lines are also passed as the argument array.
                stream.In = string.Join(Environment.NewLine, input);
            }
            else
            {
                throw new InvalidOperationException("Invalid stream");
            }

            try
            {
                var getCommand = new WelraVexGetCommand(_providerRegistry);
                await getCommand.ExecuteAsync(Context, input.ToArray()).ConfigureAwait(false);

                // This exception is raised inside the try, but its message matches none of the
                // filters below, so it reaches the caller unchanged.
                if (getCommand.Creds == null)
                {
                    throw new InvalidOperationException("Failed to read credentials");
                }

                // Converts the credential manager's credential into the app's OAuth type.
                return OAuthCredential.FromICredential(getCommand.Creds );
            }
            catch (AuthenticationUnhandledException k)
            {
                // The first matching catch wins, so these two typed clauses pass the app's own
                // exceptions through before the message filters are tried.
                throw;
            }
            catch (NotAuthorizedException e)
            {
                throw;
            }
            catch (Exception e) when (e.Message is "No host provider available to service this request."
                                                or "Unencrypted HTTP is not supported for GitHub. Ensure the repository remote URL is using HTTPS."
                                                or "Unencrypted HTTP is not supported for Azure Repos. Ensure the repository remote URL is using HTTPS."
                                   || e.Message.StartsWith("Provided URI") && e.Message.EndsWith("is not a valid Azure DevOps hostname"))
            {
                // These messages mean no registered provider could serve the URI or the URI was
                // refused; the new exception logs the message to telemetry as it is built.
                throw new AuthenticationUnhandledException(uri, e.Message);
            }
            catch (Exception e) when (e.Message is "User cancelled the authentication prompt.")
            {
                // A cancelled prompt becomes a distinct type so callers can tell it from a
                // failure.
                throw new UserCanceledException();
            }
            catch (Exception e) when (e.Message is "Failed to find location service")
            {
                // This message is mapped to NotAuthorizedException; anything else matching no
                // clause propagates as thrown.
                throw new NotAuthorizedException();
            }
        }
    }
}
