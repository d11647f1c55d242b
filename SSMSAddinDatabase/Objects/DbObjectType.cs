/*
 * Kinds of database objects that the metadata and scripting queries distinguish.
 */
namespace SSMSAddin.Database.Objects
{
	public enum DbObjectType
	{
		Unkown,
		Table,
		View,
		Procedure,
		Function,
		Sequence,
		Synonym,
		UserDefinedType,
		UserDefinedTableType,
		UserDefinedDataType
	}
}
