namespace Framework
{
	/// <summary>
	/// Kind of Object Explorer node or database object an operation works on. Leaf names are written
	/// into repository paths (ConnectionInfo.GetObjectTypeOutputFolderName uses ToString), so they must
	/// not be renamed; the *_List members and JobServer are folders that load every object of a kind.
	/// </summary>
	public enum ObjectContextMenuGroup
	{
		Unknown,
		Database,
		Folder,
		Table,
		View,
		StoredProcedure,
		/// <summary>A user-defined function not yet told apart as scalar or table-valued.</summary>
		UDF,
		ScalarFunction,
		TableFunction,
		AggregateFunction,
		Sequence,
		Synonym,
		DataType,
		TableType,
		DDLTrigger,
		Trigger,
		Assembly,
		Job,
		Tables_List,
		Views_List,
		StoredProcedures_List,
		ScalarValuedFunctions_List,
		TableValuedFunctions_List,
		Sequences_List,
		Synonyms_List,
		UserDefinedDataTypes_List,
		UserDefinedTableTypes_List,
		DatabaseTriggers_List,
		Assemblies_List,
		Jobs_List,
		/// <summary>SQL Server Agent: loads its jobs.</summary>
		JobServer,
	}
}
