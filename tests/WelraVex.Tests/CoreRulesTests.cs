/*
 * Checks the core's rules directly, without any commit dialog. It tests how a ConnectionInfo's
 * path options place an object's script and how SqlObjectIdentifier reads that path back, the
 * Agent URN and Base64 helpers, the parsing of extended property scripts, the loading and
 * scripting of each object kind, and SteadyProgress and branch name checks. The Connection and
 * Object helpers build in-memory connections and objects for the path tests. Tests that need a
 * database first touch ServerMade, which creates this class's server once, on first use.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Threading;
using Framework;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Sdk.Sfc;
using Microsoft.SqlServer.Management.Smo;
using WelraVex.Database;
using WelraVex.Forms;
using WelraVex.Utils;
using WelraVex.VCS;
using Xunit;
using static WelraVex.Forms.CommitProgressForm;
using static WelraVex.VCS.VersionControlSystem;

namespace WelraVex.Tests
{
	/// <summary>
	/// The rules the core holds: where an object's script goes in the repository and how a path there is read back,
	/// Agent/Base64 rules, extended property scripts, loading and scripting each kind of object from a server, and
	/// the progress throttling and branch name rules the jobs rest on.
	/// </summary>
	public class CoreRulesTests
	{
		/// <summary>A sample server of this class's own, so servers made afresh by other tests don't get in the way.</summary>
		private const string Server = "coresrv";
		/// <summary>
		/// Lazy creates the server at most once for the whole class, and only when a test that
		/// needs it first reads Value.
		/// </summary>
		private static readonly Lazy<string> ServerMade = new(() => SqlServerStandIn.SampleServer.Create(serverName: Server));
		/// <summary>What an Object Explorer node's connection gives the menu items: the server, no database.</summary>
		private const string NodeConnectionString = "Data Source=" + Server + ";Integrated Security=True";

		private static DatabaseContext Db(string database)
		{
			// The read of Value makes sure the server exists before Fixtures.Db connects to it.
			_ = ServerMade.Value;
			return Fixtures.Db(database, Server);
		}

		/// <summary>A connection with the path options named in <paramref name="options"/> (comma separated).</summary>
		private static ConnectionInfo Connection(string options, string server = "localhost")
		{
			// Option words are matched whole; for example, "variants" sets all three variant
			// flags. With an empty string, every flag is off except the server and database names
			// in the path, which stay on unless noserver or nodb is given.
			var o = options.Split(',');
			return new ConnectionInfo
			{
				Server = server, Database = "SalesDb", Branch = "main",
				IncludeServerNameInPath = !o.Contains("noserver"), IncludeDatabaseNameInPath = !o.Contains("nodb"),
				PutSchemaInFileName = o.Contains("schemafile"), PathTypesFolder = o.Contains("types"),
				PathTypesBothInDataTypeFolder = o.Contains("both"), PathPluralizeFolderName = o.Contains("plural"),
				PathCombineFunctions = o.Contains("combine"), PathVariantFolderNameForProcedures = o.Contains("variants"),
				PathVariantFolderNameForAssemblies = o.Contains("variants"), PathVariantFolderNameForDdlTriggers = o.Contains("variants"),
			};
		}

		/// <summary>An object as a commit holds it (its connection string already names the database).</summary>
		private static DBObject Object(ObjectContextMenuGroup type, string schema, string name) =>
			new(type, NodeConnectionString + ";Database=SalesDb", null, name, schema);

		/// <summary>
		/// Expected paths are written with '/' and converted to the platform's separator before the
		/// comparison.
		/// </summary>
		private static string Native(string path) => path.Replace('/', Path.DirectorySeparatorChar);

		[Theory]
		[InlineData(ObjectContextMenuGroup.StoredProcedure, "", "StoredProcedure")]
		[InlineData(ObjectContextMenuGroup.StoredProcedure, "plural,variants", "Stored Procedures")]
		[InlineData(ObjectContextMenuGroup.Assembly, "plural", "Assemblies")]
		[InlineData(ObjectContextMenuGroup.DDLTrigger, "plural,variants", "Database Triggers")]
		[InlineData(ObjectContextMenuGroup.ScalarFunction, "combine,plural", "Functions")]
		[InlineData(ObjectContextMenuGroup.TableType, "both", "DataType")]
		[InlineData(ObjectContextMenuGroup.TableType, "types,plural", "Types/User-defined Table Types")]
		[InlineData(ObjectContextMenuGroup.TableType, "types,both", "Type/User-defined Data Type")]
		[InlineData(ObjectContextMenuGroup.DataType, "types", "Type/User-defined Data Type")]
		[InlineData(ObjectContextMenuGroup.Job, "types,plural,variants", "Jobs")]
		[InlineData(ObjectContextMenuGroup.Folder, "", null)]
		public void TypeFolderNameFollowsThePathOptions(ObjectContextMenuGroup type, string options, string expected)
		{
			// For example, TableType with "both" goes to DataType, and with "types,both" it goes
			// to Type/User-defined Data Type. Folder has no type folder, so
			// GetObjectTypeOutputFolderName throws InvalidOperationException for it.
			var connection = Connection(options);
			if (expected == null)
				Assert.Throws<InvalidOperationException>(() => connection.GetObjectTypeOutputFolderName(type));
			else
				Assert.Equal(Native(expected), connection.GetObjectTypeOutputFolderName(type));
		}

		[Theory]
		[InlineData("", "localhost", ObjectContextMenuGroup.StoredProcedure, "dbo", "GetCustomer", "Item", "WelraVex/localhost/SalesDb/dbo/StoredProcedure/GetCustomer.sql")]
		[InlineData("noserver", "localhost", ObjectContextMenuGroup.StoredProcedure, "dbo", "GetCustomer", "Item", "WelraVex/SalesDb/dbo/StoredProcedure/GetCustomer.sql")]
		[InlineData("nodb,schemafile", "localhost", ObjectContextMenuGroup.StoredProcedure, "dbo", "GetCustomer", "Item", "WelraVex/localhost/StoredProcedure/dbo.GetCustomer.sql")]
		[InlineData("", "localhost", ObjectContextMenuGroup.DDLTrigger, null, "trgAuditDdl", "Item", "WelraVex/localhost/SalesDb/DDLTrigger/trgAuditDdl.sql")]
		[InlineData("", @"MYPC\SQL2019", ObjectContextMenuGroup.View, "a/b", "x:y%z$", "Item", "WelraVex/MYPC$5CSQL2019/SalesDb/a$2Fb/View/x$3Ay$25z$24.sql")]
		[InlineData("schemafile", "localhost", ObjectContextMenuGroup.View, "dbo", "..", "Item", "WelraVex/localhost/SalesDb/View/dbo.$2E$2E.sql")]
		[InlineData("", "localhost", ObjectContextMenuGroup.StoredProcedure, "dbo", "GetCustomer", "Type", "WelraVex/localhost/SalesDb/dbo/StoredProcedure")]
		[InlineData("schemafile", "localhost", ObjectContextMenuGroup.StoredProcedure, "dbo", "GetCustomer", "Type", "WelraVex/localhost/SalesDb/StoredProcedure")]
		[InlineData("", "localhost", ObjectContextMenuGroup.StoredProcedure, "dbo", "GetCustomer", "Database", "WelraVex/localhost/SalesDb")]
		public void ObjectPathFollowsServerDatabaseAndSchemaOptionsAndEscapesNames(string options, string server, ObjectContextMenuGroup type, string schema, string name, string depth, string expected)
		{
			// Item gives the file path, Type the type folder and Database the database folder.
			// With schemafile the schema moves into the file name as dbo.GetCustomer.sql and the
			// schema folder disappears. Names are escaped: '\' becomes $5C, '/' $2F, ':' $3A, '%'
			// $25, '$' $24, and ".." becomes $2E$2E, so it is not read as a parent folder.
			var context = (CommitContext_Type)Enum.Parse(typeof(CommitContext_Type), depth);
			Assert.Equal(Native(expected), Connection(options, server).GetPathToDepth_Relative(Object(type, schema, name), context));
		}

		[Theory]
		[InlineData("", "localhost", "dbo", "GetCustomer")]
		[InlineData("noserver,schemafile,plural,variants,types", "localhost", "Sales", "Add.Order")]
		[InlineData("nodb,types,plural", @"MYPC\SQL2019", "a/b", "x:y%z$")]
		public void PathOfEveryObjectKindIdentifiesTheObject(string options, string server, string schema, string name)
		{
			var connection = Connection(options, server);
			var workingDirectory = Path.Combine(TestEnvironment.Root, "working copy");
			// Every kind except those ending in _List and the listed container and placeholder
			// kinds is checked.
			var kinds = Enum.GetValues(typeof(ObjectContextMenuGroup)).Cast<ObjectContextMenuGroup>().Where(x => !x.ToString().EndsWith("_List") &&
				!new[] { ObjectContextMenuGroup.Unknown, ObjectContextMenuGroup.Database, ObjectContextMenuGroup.Folder, ObjectContextMenuGroup.UDF, ObjectContextMenuGroup.JobServer }.Contains(x));
			foreach (var type in kinds)
			{
				// Kinds without a schema get null, and the identifier must then also give back a
				// null schema.
				var objectSchema = DBObject.TypeHasSchema(type) ? schema : null;
				var path = connection.GetPathToDepth_WorkingDirectory(Object(type, objectSchema, name), CommitContext_Type.Item, workingDirectory);
				// The path goes back in as a Uri and must identify the exact type, schema and name
				// it was built from; the path itself is the failure message.
				Assert.True(SqlObjectIdentifier.TryIdentifyObject(new Uri(path), connection, out var id), path);
				Assert.Equal((type, objectSchema, name), (id.Type, id.Schema, id.Name));
			}
		}

		[Theory]
		[InlineData("combine", "WelraVex/localhost/SalesDb/dbo/Function/OrderTotal.sql")]
		[InlineData("both", "WelraVex/localhost/SalesDb/dbo/DataType/Phone.sql")]
		[InlineData("", "WelraVex/localhost/InventoryDb/dbo/StoredProcedure/ListProducts.sql")]
		[InlineData("", "WelraVex/localhost/SalesDb/dbo/StoredProcedure/notes.txt")]
		[InlineData("", "WelraVex/localhost/SalesDb/dbo/Reports/Sales.sql")]
		public void PathThatFitsSeveralOrNoObjectsIsNotIdentified(string options, string relativePath)
		{
			// Each path must be rejected. With combine, scalar and table functions share one
			// Function folder, and with both, data types and table types share one folder.
			// InventoryDb is not the connection's database, notes.txt is not a .sql file, and
			// Reports is not a type folder.
			var path = new Uri(Path.Combine(TestEnvironment.Root, Native(relativePath)));
			Assert.False(SqlObjectIdentifier.TryIdentifyObject(path, Connection(options), out _));
		}

		[Theory]
		[InlineData("Server[@Name='s']/JobServer/Job[@Name='Nightly']", true)]
		[InlineData("Server[@Name='s']/Database[@Name='a/JobServer']/Table[@Name='JobServer' and @Schema='dbo']", false)]
		public void AgentUrnsAreJobs(string urn, bool expected) => Assert.Equal(expected, Common.IsSqlJob(new Urn(urn)));

		[Fact]
		public void ConnectionFileNameIsAFileSafeBase64OfServerAndDatabase()
		{
			// "??>" and "???" give '+' and '/' in plain Base64.
			const string serverAndDatabase = @"MYPC\SQL2019??>???";
			// The encoded name may contain no character that is invalid in a file name, nor '/' or
			// '+', and it must decode back to the original text.
			var name = Common.Base64Encode(serverAndDatabase);
			Assert.Equal(-1, name.IndexOfAny(Path.GetInvalidFileNameChars().Concat(new[] { '/', '+' }).ToArray()));
			Assert.Equal(serverAndDatabase, Common.Base64Decode(name));
		}

		[Theory]
		[InlineData("EXEC sys.sp_addextendedproperty @name = N'MS_Description', @value = N'It''s', @level0type = N'SCHEMA', @level0name = N'dbo', " +
			"@level1type = N'PROCEDURE', @level1name = N'GetCustomer', @level2type = N'PARAMETER', @level2name = N'@CustomerId'", "MS_Description|It's|dbo|GetCustomer|@CustomerId")]
		[InlineData("EXECUTE sp_addextendedproperty @value = @owner, @name = N'Owner'", "Owner|@owner|||")]
		[InlineData("EXEC sys.sp_updateextendedproperty @name = N'a', @value = N'b'", null)]
		[InlineData("EXEC sys.sp_addextendedproperty N'a', N'b'", null)]
		[InlineData("EXEC sys.sp_addextendedproperty @name = N'a'", null)]
		[InlineData("EXEC sys.sp_addextendedproperty @name = N'a', @value = N'b'; SELECT 1", null)]
		[InlineData("SELECT 1", null)]
		public void ExtendedPropertyScriptIsReadOnlyFromOneNamedAddCall(string script, string expected)
		{
			// Only one sp_addextendedproperty call with named @name and @value arguments in any
			// order parses. Update calls, positional arguments, a missing @value and a trailing
			// second statement are refused. It''s is read as It's, a variable value stays as its
			// name, and GetScript must return exactly the input.
			var parsed = ExtendedProperty.TryParse(script, out var property);
			Assert.Equal(expected != null, parsed);
			if (parsed)
			{
				Assert.Equal(expected, string.Join("|", property.Name, property.Value, property.Schema, property.Procedure, property.Parameter));
				Assert.Equal(script, property.GetScript());
			}
		}

		[Fact]
		public void ExtendedPropertiesReadFromTheDatabaseScriptAndParseBack()
		{
			_ = ServerMade.Value;
			// The database is opened with SMO directly on this class's server to read SalesDb's
			// properties.
			var db = new Server(new ServerConnection(new SqlConnection($"Data Source={Server};Initial Catalog=SalesDb"))).Databases["SalesDb"];
			var properties = ExtendedProperty.GetForStoredProcedures(db).Concat(ExtendedProperty.GetForViews(db)).Concat(ExtendedProperty.GetForFunctions(db)).ToList();
			// The owner is whichever of Procedure, View or Function is set, so all three lists can
			// be compared in one format.
			string Describe(ExtendedProperty p) => string.Join("|", p.Name, p.Value, p.Schema, p.Procedure ?? p.View ?? p.Function, p.Parameter);
			Assert.Equal(new[]
			{
				"MS_Description|Reads one customer.|dbo|GetCustomer|", "MS_Description|Id of the customer.|dbo|GetCustomer|@CustomerId",
				"MS_Description|Customers with their orders.|dbo|vCustomerOrders|", "MS_Description|Total of one order.|dbo|OrderTotal|",
			}, properties.Select(Describe));
			// Each property's generated script must parse back to the same fields.
			foreach (var property in properties)
			{
				Assert.True(ExtendedProperty.TryParse(property.GetScript(), out var back), property.GetScript());
				Assert.Equal(Describe(property), Describe(back));
			}
		}

		[Theory]
		[InlineData(ObjectContextMenuGroup.Tables_List, "dbo.Customers,Sales.Orders", "CREATE TABLE [dbo].[Customers](\r\n\t[CustomerId] [int] IDENTITY(1,1) NOT NULL,")]
		[InlineData(ObjectContextMenuGroup.StoredProcedures_List, "dbo.GetCustomer,Sales.AddOrder", "CREATE PROCEDURE dbo.GetCustomer")]
		[InlineData(ObjectContextMenuGroup.Views_List, "dbo.vCustomerOrders", "CREATE VIEW dbo.vCustomerOrders")]
		[InlineData(ObjectContextMenuGroup.TableValuedFunctions_List, "dbo.CustomerOrders", "RETURNS TABLE")]
		[InlineData(ObjectContextMenuGroup.ScalarValuedFunctions_List, "dbo.OrderTotal", "RETURNS decimal(18, 2)")]
		[InlineData(ObjectContextMenuGroup.Sequences_List, "Sales.OrderNumbers", "CREATE SEQUENCE [Sales].[OrderNumbers]")]
		[InlineData(ObjectContextMenuGroup.Synonyms_List, "dbo.Clients", "CREATE SYNONYM [dbo].[Clients] FOR [dbo].[Customers]")]
		[InlineData(ObjectContextMenuGroup.UserDefinedDataTypes_List, "dbo.Phone", "CREATE TYPE [dbo].[Phone] FROM [varchar](20) NULL")]
		[InlineData(ObjectContextMenuGroup.UserDefinedTableTypes_List, "dbo.OrderLineList", "CREATE TYPE [dbo].[OrderLineList] AS TABLE(")]
		[InlineData(ObjectContextMenuGroup.DatabaseTriggers_List, "trgAuditDdl", "ENABLE TRIGGER [trgAuditDdl] ON DATABASE")]
		[InlineData(ObjectContextMenuGroup.Assemblies_List, "SalesHelpers", "FROM 0x4D5A90000300000004000000FFFF0000")]
		[InlineData(ObjectContextMenuGroup.JobServer, "Nightly order cleanup", "@job_name=N'Nightly order cleanup'")]
		public void EachKindLoadsFromTheServerAndScripts(ObjectContextMenuGroup group, string names, string scriptPart) => Ui.Run(async () =>
		{
			// As the menu items load a node's objects: the node's server connection string and its database context.
			var dbCtx = group == ObjectContextMenuGroup.JobServer
				? DatabaseContext.Load(new Urn($"Server[@Name='{Server}']/JobServer"), NodeConnectionString)
				: Db("SalesDb");
			// A JobServer node gets its context from the server-level JobServer URN, and the other
			// kinds use SalesDb. Display names are schema.name, or just the name for kinds that
			// have no schema, in the order the load returns them.
			var objects = await DBObject.LoadAsync(group, NodeConnectionString, dbCtx);
			Assert.Equal(names, string.Join(",", objects.Select(x => x.DisplayName)));

			// One SMOOperations, built from the first object's connection details, scripts every
			// object of the group.
			using var smo = new SMOOperations(objects[0].ConnectionString, objects[0].Server, objects[0].Database);
			objects.ForEach(x => x.GenerateScript(smo));
			Assert.Contains(scriptPart, objects[0].Script);

			// Scripting in bulk (Settings.ScriptInBulk) gives the scripts that one by one does.
			var type = objects[0].DataObjectType;
			// Only these five kinds are compared with bulk scripting; tables go through
			// ScriptBulkTables and the others go through ScriptBulkNonSMO with their type.
			if (new[] { ObjectContextMenuGroup.Table, ObjectContextMenuGroup.View, ObjectContextMenuGroup.StoredProcedure, ObjectContextMenuGroup.ScalarFunction, ObjectContextMenuGroup.TableFunction }.Contains(type))
			{
				var bulk = type == ObjectContextMenuGroup.Table
					? smo.ScriptBulkTables(objects.Select(x => x.Sig), null, out var unreadable)
					: smo.ScriptBulkNonSMO(objects.Select(x => x.Sig), type, null, out unreadable);
				Assert.Empty(unreadable);
				// The bulk result is keyed "[schema].[name]" and must equal each one-by-one
				// script.
				Assert.Equal(objects.Select(x => x.Script), objects.Select(x => bulk[$"[{x.Schema}].[{x.Name}]"]));
			}
		});

		[Theory]
		[InlineData(ObjectContextMenuGroup.StoredProcedure, "SecretPricing", "Encrypted")]
		[InlineData(ObjectContextMenuGroup.StoredProcedure, "Missing", "AccessDenied")]
		[InlineData(ObjectContextMenuGroup.Table, "Missing", "AccessDenied")]
		public void UnreadableObjectFailsWithItsReason(ObjectContextMenuGroup type, string name, string code) => Ui.Run(() =>
		{
			// In InventoryDb, SecretPricing fails as Encrypted and the name Missing gives
			// AccessDenied for both procedure and table. GenerateScript must throw ScriptException
			// carrying that ErrorCode.
			var datum = new DBObject(type, NodeConnectionString, Db("InventoryDb"), name, "dbo");
			using var smo = new SMOOperations(datum.ConnectionString, datum.Server, datum.Database);
			var error = Assert.Throws<DBObject.ScriptException>(() => datum.GenerateScript(smo));
			Assert.Equal(code, error.ErrorCode.ToString());
		});

		[Theory]
		[InlineData("Folder[@Name='ScalarValuedFunctions' and @Type='UserDefinedFunction[@FunctionType=''1'']']", "UserDefinedFunction[@Name='OrderTotal' and @Schema='dbo']", "ScalarFunction|dbo|OrderTotal|;Database=SalesDb")]
		[InlineData("Folder[@Name='TableValuedFunctions' and @Type='UserDefinedFunction[@FunctionType=''2'']']", "UserDefinedFunction[@Name='CustomerOrders' and @Schema='dbo']", "TableFunction|dbo|CustomerOrders|;Database=SalesDb")]
		[InlineData("Folder[@Name='Functions' and @Type='Functions']", "UserDefinedFunction[@Name='OrderTotal' and @Schema='dbo']", null)]
		[InlineData("JobServer/Folder[@Name='Jobs' and @Type='Job']", "JobServer/Job[@Name='Nightly order cleanup']", "Job||Nightly order cleanup|")]
		public void ObjectNodeUrnGivesTheObjectKind(string parentFolder, string objectUrn, string expected) => Ui.Run(() =>
		{
			var serverUrn = $"Server[@Name='{Server}']/";
			// Job URNs sit directly below the server and other objects below
			// Database[@Name='SalesDb']; the node URN and the parent folder URN get the same
			// prefix.
			var databaseUrn = objectUrn.StartsWith("JobServer") ? serverUrn : serverUrn + "Database[@Name='SalesDb']/";
			DBObject Make() => new(new Urn(databaseUrn + objectUrn), NodeConnectionString, new Urn(databaseUrn + parentFolder), Db("SalesDb"));
			// The parent folder decides the kind: FunctionType '1' gives ScalarFunction and '2'
			// gives TableFunction, while the generic Functions folder throws
			// NotImplementedException. The last expected field is what the object's connection
			// string adds to the node's: ";Database=SalesDb", or nothing for a job.
			if (expected == null)
				Assert.Throws<NotImplementedException>(Make);
			else
			{
				var datum = Make();
				Assert.Equal(expected, string.Join("|", datum.DataObjectType, datum.Schema, datum.Name, datum.ConnectionString.Substring(NodeConnectionString.Length)));
			}
		});

		private sealed class Recorder : IProgress<ProgressLog>
		{
			public readonly List<ProgressLog> Lines = new();
			/// <summary>
			/// The lock serialises the adds if reports arrive on more than one thread at once.
			/// </summary>
			public void Report(ProgressLog value) { lock (Lines) Lines.Add(value); }
		}

		[Fact]
		public void SteadyProgressPassesOnTheLatestOfAFloodOfLinesInOrder()
		{
			var sent = new Recorder();
			using (var steady = new SteadyProgress(sent, CancellationToken.None))
			{
				// Twenty thousand reports share the id "transfer"; at most 20 may reach the
				// recorder, and the last of them must carry the final count.
				for (var i = 1; i <= 20000; i++)
					steady.Progress($"Receiving objects: {i}", "transfer");
				// The plain Info line must arrive after the last transfer line; sent is read only
				// after the using has disposed steady.
				steady.Report(ProgressLog.Info("Fetched"));
			}
			var transfer = sent.Lines.Where(x => x.Id == "transfer").ToList();
			Assert.InRange(transfer.Count, 1, 20);
			Assert.Equal(new[] { "Receiving objects: 20000", "Fetched" }, sent.Lines.Skip(sent.Lines.Count - 2).Select(x => x.Message));
		}

		[Theory]
		[InlineData("counter", false, @"Staging changes\.\.\. 3/5")]
		[InlineData("throbber", false, @"Scripting other objects\.\.\. 3")]
		[InlineData("constant", false, @"Pushing to remote\.\.\. \(\d+\.\d s\)")]
		[InlineData("constant", true, @"Pushing to remote\.\.\. canceled")]
		public void SteadyProgressCounterEndsWithItsFinalState(string kind, bool cancel, string final)
		{
			var sent = new Recorder();
			var cancellation = new CancellationTokenSource();
			using (var steady = new SteadyProgress(sent, cancellation.Token))
			{
				// Each counter kind fills {0} in its own way. After three increments the counter
				// gives "3/5" against its total of 5, and the throbber gives the plain count 3.
				// The constant throbber gives elapsed seconds with one decimal, or "canceled" once
				// the token is cancelled.
				var counter = kind switch
				{
					"counter" => steady.GetCounter(new ProgressLog(MessageType.Preparing, "Staging changes... {0}"), 5),
					"throbber" => steady.GetThrobber(new ProgressLog(MessageType.Reading, "Scripting other objects... {0}")),
					_ => steady.GetConstantThrobber(new ProgressLog(MessageType.Sending, "Pushing to remote... {0}")),
				};
				for (var i = 0; i < 3; i++)
					counter.Increment();
				if (cancel)
					cancellation.Cancel();
				// A throbber left running gets its final state when the SteadyProgress is disposed.
				if (kind != "throbber")
					counter.Dispose();
			}
			// All lines of one counter share a single id, and the last line must be the counter's
			// final state.
			Assert.Single(sent.Lines.Select(x => x.Id).Distinct());
			Assert.Matches("^" + final + "$", sent.Lines.Last().Message);
		}

		[Fact]
		public void NewBranchNameMustNotBeAnExistingBranchInAnyCase()
		{
			// Git's own name rules are tested with the switch-branch job (LockCommandsBranchTests).
			var model = new SwitchBranchFormModel(Connection(""));
			// Existing branch names are compared ignoring case, so "Main" clashes with main while
			// "main-2" is accepted; a null error means the name is allowed.
			model.Branches.Add(new SwitchBranchFormModel.BranchEntry("main", "main"));
			Assert.NotNull(model.GetNewBranchNameError("Main"));
			Assert.Null(model.GetNewBranchNameError("main-2"));
		}
	}
}
