/*
 * Collects values for a parameterised SQL command and returns the placeholder text that suits the
 * chosen database type. Each Add call names its parameter from the current count (p0, p1, …),
 * stores it with null turned into DBNull.Value, and hands back the placeholder to splice into the
 * SQL string. Parameters then lists the entries in that same order for binding.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;

namespace Mivanix.EslControl
{
	public readonly struct SqlQueryParameter
	{
		public SqlQueryParameter(string name, object value, DbType type)
		{
			Name = name;
			Value = value;
			Type = type;
		}

		public string Name { get; }
		public object Value { get; }
		public DbType Type { get; }
	}

	public sealed class SqlQueryParameters
	{
		private readonly List<SqlQueryParameter> _parameters = new List<SqlQueryParameter>();

		public SqlQueryParameters(DBaseType databaseType)
		{
			DatabaseType = databaseType;
		}

		public DBaseType DatabaseType { get; }
		public IReadOnlyList<SqlQueryParameter> Parameters => _parameters;
		public int Count => _parameters.Count;

		public string Add(object value, DbType type)
		{
			// For example, the third Add yields p2, returned as ":p2" for Oracle, "?" for Firebird
			// or "@p2" otherwise.
			string name = "p" + _parameters.Count.ToString(CultureInfo.InvariantCulture);
			_parameters.Add(new SqlQueryParameter(name, value ?? DBNull.Value, type));
			return Placeholder(DatabaseType, name);
		}

		/// <summary>
		/// For Firebird the name is dropped and "?" is returned, so those parameters bind only by
		/// position.
		/// </summary>
		public static string Placeholder(DBaseType databaseType, string name)
		{
			switch (databaseType)
			{
				case DBaseType.Oracle:
					return ":" + name;
				case DBaseType.Firebird:
					return "?";
				default:
					return "@" + name;
			}
		}
	}
}
