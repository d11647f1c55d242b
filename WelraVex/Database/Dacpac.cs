using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Framework;
using Microsoft.SqlServer.Dac;
using Microsoft.SqlServer.Dac.Model;
using WelraVex.Extensions;
using WelraVex.Utils;
using static WelraVex.Forms.CommitProgressForm;
using MessageType = WelraVex.Forms.CommitProgressForm.MessageType;

namespace WelraVex.Database
{
    /// <summary>
    /// A DacFx package of a database's schema, built from the live database, from scripts at a
    /// revision of a repository, or from a folder of scripts. Two packages give the script that
    /// deploys one onto the other.
    /// </summary>
    internal sealed class Dacpac : IDisposable
    {
        private readonly TSqlModel _model;
        private readonly DacPackage _package;
        private readonly MemoryStream _packageStream;

        private Dacpac(TSqlModel model, MemoryStream packageStream)
        {
            _model = model;
            _packageStream = packageStream;
            _package = DacPackage.Load(packageStream);
        }

        /// <summary>
        /// The server's version, e.g. 16.0.1000.6; null when unknown.
        /// </summary>
        public static Version GetServerVersion(DatabaseContext dbCtx) => Version.TryParse(dbCtx?.ServerVersion ?? "", out var version) ? version : null;

        /// <summary>
        /// Scripts every schema object of the database and builds the package from those scripts.
        /// </summary>
        public static async Task<Dacpac> LoadFromDatabase(DatabaseContext dbCtx, IProgress<ProgressLog> progress, CancellationToken cancellationToken, bool validationBypass)
        {
            progress.Preparing($"Reading {dbCtx.DatabaseName} from database");
            var objects = await DBObject.LoadAsync(ObjectContextMenuGroup.Database, dbCtx.ConnectionString, dbCtx).AbortOnCancellation(cancellationToken);
            await objects.GenerateScriptsAsync(cancellationToken, progress);
            var scripts = objects.Where(x => x.Script != null && x.IsUnreadable != true).Select(x => (x.Script, x.DisplayName)).ToList();
            return await Task.Run(() => LoadFromScripts(scripts, GetServerVersion(dbCtx), progress, cancellationToken, validationBypass, dbCtx.IsSqlAzure), cancellationToken);
        }

        /// <summary>
        /// Every .sql file below the folder, in any subfolder.
        /// </summary>
        public static Task<Dacpac> LoadFromFolder(string folder, Version serverVersion, IProgress<ProgressLog> progress, CancellationToken cancellationToken, bool validationBypass)
        {
            return Task.Run(() =>
            {
                progress.Preparing($"Reading scripts from {folder}");
                var scripts = Directory.EnumerateFiles(folder, "*.sql", SearchOption.AllDirectories)
                    .Select(path => (File.ReadAllText(path), path))
                    .ToList();
                return LoadFromScripts(scripts, serverVersion, progress, cancellationToken, validationBypass);
            }, cancellationToken);
        }

        /// <summary>
        /// Builds the model from (script, path) pairs, with GO put between the statements of each
        /// script and a CREATE SCHEMA for each schema its objects use. Model errors (a script that
        /// does not parse, a reference to an object that is missing) stop the build, unless
        /// validationBypass is set: then they are only reported as warnings and the package ignores them.
        /// </summary>
        public static Dacpac LoadFromScripts(List<(string script, string path)> scripts, Version serverVersion, IProgress<ProgressLog> progress, CancellationToken cancellationToken, bool validationBypass) =>
            LoadFromScripts(scripts, serverVersion, progress, cancellationToken, validationBypass, false);

        private static Dacpac LoadFromScripts(List<(string script, string path)> scripts, Version serverVersion, IProgress<ProgressLog> progress, CancellationToken cancellationToken, bool validationBypass, bool isSqlAzure)
        {
            var model = new TSqlModel(isSqlAzure ? SqlServerVersion.SqlAzure : ToSqlServerVersion(serverVersion), new TSqlModelOptions());
            try
            {
                using (var sp = new SteadyProgress(progress, cancellationToken))
                using (var counter = sp.GetCounter(new ProgressLog(MessageType.Preparing, "Building schema model... {0}"), scripts.Count))
                {
                    foreach (var (script, path) in scripts)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        model.AddOrUpdateObjects(script.AddBatchTerminators3(), path, new TSqlObjectOptions());
                        counter.Increment();
                    }
                }
                AddMissingSchemas(model);

                progress.Preparing("Validating schema model");
                var errors = model.Validate().Where(x => x.MessageType == DacMessageType.Error).ToList();
                if (errors.Count > 0 && !validationBypass)
                    throw new InvalidOperationException($"The schema has {errors.Count} error(s):{Environment.NewLine}" + string.Join(Environment.NewLine, errors.Take(10)));
                errors.ForEach(x => progress.Warn(x.ToString()));

                cancellationToken.ThrowIfCancellationRequested();
                progress.Preparing("Building package");
                var stream = new MemoryStream();
                DacPackageExtensions.BuildPackage(stream, model, new PackageMetadata { Name = "WelraVex", Version = "1.0.0.0" },
                    // "*" leaves out every validation rule.
                    new PackageOptions { IgnoreValidationErrors = validationBypass ? new[] { "*" } : null });
                stream.Position = 0;
                return new Dacpac(model, stream);
            }
            catch
            {
                model.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Scripted objects don't carry their schemas; each schema other than dbo that an object
        /// names and no script creates is added.
        /// </summary>
        private static void AddMissingSchemas(TSqlModel model)
        {
            var defined = model.GetObjects(DacQueryScopes.UserDefined, Schema.TypeClass).Select(x => x.Name.Parts[0]);
            var used = model.GetObjects(DacQueryScopes.UserDefined).Where(x => x.Name.Parts.Count > 1).Select(x => x.Name.Parts[0]);
            foreach (var schema in used.Except(defined.Append("dbo"), StringComparer.OrdinalIgnoreCase).Distinct(StringComparer.OrdinalIgnoreCase).ToList())
                model.AddObjects($"CREATE SCHEMA [{schema.Replace("]", "]]")}]");
        }

        /// <summary>
        /// The SQLCMD script that changes a database built like target into one built like this
        /// package.
        /// </summary>
        public string GenerateDeployScript(Dacpac target, string targetDatabaseName) =>
            DacServices.GenerateDeployScript(_package, target._package, targetDatabaseName, new DacDeployOptions());

        /// <summary>
        /// An unknown version, or one newer than 15 (2019), uses the 2019 model, the newest DacFx 150 has.
        /// </summary>
        private static SqlServerVersion ToSqlServerVersion(Version version) => version?.Major switch
        {
            9 => SqlServerVersion.Sql90,
            10 => SqlServerVersion.Sql100,
            11 => SqlServerVersion.Sql110,
            12 => SqlServerVersion.Sql120,
            13 => SqlServerVersion.Sql130,
            14 => SqlServerVersion.Sql140,
            _ => SqlServerVersion.Sql150,
        };

        public void Dispose()
        {
            _package.Dispose();
            _packageStream.Dispose();
            _model.Dispose();
        }
    }
}
