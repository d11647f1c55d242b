// Stand-in for SMO's Urn (Microsoft.SqlServer.Management.Sdk.Sfc): the served SMO can't load under Mono (see
// ConnectionInfo.cs). Parses SSMS/SMO paths such as
// Server[@Name='s']/Database[@Name='d']/StoredProcedure[@Name='p' and @Schema='dbo'].
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Microsoft.SqlServer.Management.Sdk.Sfc
{
	public class Urn
	{
		readonly string _value;
		readonly List<(string type, Dictionary<string, string> attributes)> _segments = new List<(string, Dictionary<string, string>)>();

		public Urn(string value)
		{
			_value = value ?? "";
			int i = 0;
			while (i < _value.Length)
			{
				var type = new StringBuilder();
				while (i < _value.Length && _value[i] != '[' && _value[i] != '/') type.Append(_value[i++]);
				var attributes = new Dictionary<string, string>();
				if (i < _value.Length && _value[i] == '[')
					i = ReadFilter(i + 1, attributes);
				_segments.Add((type.ToString().Trim(), attributes));
				while (i < _value.Length && _value[i] != '/') i++;
				i++;
			}
		}

		/// <summary>Reads "@A='x' and @B=2]" from i; quoted values may hold '' (a quote), brackets and slashes.</summary>
		int ReadFilter(int i, Dictionary<string, string> attributes)
		{
			while (i < _value.Length && _value[i] != ']')
			{
				if (_value[i] != '@') { i++; continue; }
				int eq = _value.IndexOf('=', i);
				if (eq < 0) return _value.Length;
				var name = _value.Substring(i + 1, eq - i - 1).Trim();
				i = eq + 1;
				while (i < _value.Length && _value[i] == ' ') i++;
				var value = new StringBuilder();
				if (i < _value.Length && _value[i] == '\'')
					for (i++; i < _value.Length; i++)
					{
						if (_value[i] == '\'' && (i + 1 >= _value.Length || _value[i + 1] != '\'')) { i++; break; }
						if (_value[i] == '\'') i++;
						value.Append(_value[i]);
					}
				else
					while (i < _value.Length && _value[i] != ' ' && _value[i] != ']') value.Append(_value[i++]);
				attributes[name] = value.ToString();
			}
			return i + 1;
		}

		/// <summary>Type of the last segment, e.g. StoredProcedure.</summary>
		public string Type => _segments.Count == 0 ? "" : _segments[_segments.Count - 1].type;

		/// <summary>Attribute of the last segment; null when it has none of that name.</summary>
		public string GetAttribute(string attributeName) =>
			_segments.Count == 0 ? null : _segments[_segments.Count - 1].attributes.TryGetValue(attributeName, out var v) ? v : null;

		/// <summary>Attribute of the last segment of the given type; null when there is none.</summary>
		public string GetAttribute(string attributeName, string type) =>
			_segments.LastOrDefault(s => s.type == type).attributes is { } a && a.TryGetValue(attributeName, out var v) ? v : null;

		public override string ToString() => _value;

		internal static string Escape(string value) => value?.Replace("'", "''");
	}
}
