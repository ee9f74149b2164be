// Stands in for the market-data server: the users, tickets, tables, news and feed lines of its data file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Six.Renlefen.Client;

namespace RenlefenServer
{
	/// <summary>
	/// Keeps a data file's tables in memory: DataFile fills them line by line, and each field or
	/// row line goes to the table declared last above it. Table.Add gives each row the next id and
	/// pads its cells with nulls, or cuts them, to the field count. Find then looks a row up by its
	/// key text.
	/// </summary>
	internal class Column
	{
		public string Name;
		public FieldInfo.InternalFieldType Type;
		public bool Key;
		public bool Hidden;
		public int Length;
	}

	internal class Row
	{
		public long Id;
		public string[] Values;
	}

	internal class Table
	{
		public string Path;
		public bool Change;
		public readonly List<Column> Fields = new List<Column>();
		public readonly List<Row> Rows = new List<Row>();
		public long NextId = 1;

		public int IndexOf(string name)
		{
			return Fields.FindIndex(f => f.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>The key fields' values joined by '/', as the client builds a record key.</summary>
		public string KeyOf(Row row)
		{
			return string.Join("/", Fields.Select((f, i) => f.Key ? row.Values[i] ?? "<NULL>" : null).Where(v => v != null));
		}

		public Row Find(string key)
		{
			return Rows.FirstOrDefault(r => KeyOf(r) == key);
		}

		public Row Add(IEnumerable<string> cells)
		{
			string[] values = cells.Select(v => v.Length == 0 ? null : v).ToArray();
			Array.Resize(ref values, Fields.Count);
			Row row = new Row { Id = NextId++, Values = values };
			Rows.Add(row);
			return row;
		}
	}

	internal class Article
	{
		public string HeadLine;
		public string Body;
	}

	/// <summary>
	/// One line an item, its parts split by '|'; '#' starts a comment line:
	/// user|name|password, ticket|ticket, table|path[|change], field|name|type[|key][|hidden]|length,
	/// row|value|… (in field order, empty = null), news|id|headline|body, feed|… (see Server.ApplyFeed).
	/// </summary>
	internal class DataFile
	{
		public readonly Dictionary<string, string> Users = new Dictionary<string, string>();
		public readonly HashSet<string> Tickets = new HashSet<string>();
		public readonly Dictionary<string, Table> Tables = new Dictionary<string, Table>();
		public readonly Dictionary<string, Article> News = new Dictionary<string, Article>();
		public readonly List<string> Feed = new List<string>();

		public DataFile(string path)
		{
			Table table = null;
			foreach (string line in File.ReadAllLines(path))
			{
				if (line.Trim().Length == 0 || line.StartsWith("#"))
					continue;
				string[] p = line.Split('|');
				switch (p[0])
				{
					case "user":
						Users[p[1]] = p[2];
						break;
					case "ticket":
						Tickets.Add(p[1]);
						break;
					case "table":
						table = new Table { Path = p[1], Change = p.Contains("change") };
						Tables[table.Path] = table;
						break;
					case "field":
						table.Fields.Add(new Column
						{
							Name = p[1],
							Type = Enum.Parse<FieldInfo.InternalFieldType>(p[2]),
							Key = p.Contains("key"),
							Hidden = p.Contains("hidden"),
							Length = int.Parse(p[p.Length - 1])
						});
						break;
					case "row":
						table.Add(p.Skip(1));
						break;
					case "news":
						News[p[1]] = new Article { HeadLine = p[2], Body = p[3] };
						break;
					case "feed":
						Feed.Add(line.Substring(5));
						break;
					default:
						throw new InvalidDataException("Unknown line in " + path + ": " + line);
				}
			}
		}
	}
}
