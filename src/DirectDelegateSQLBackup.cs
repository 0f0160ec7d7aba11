using Ao.Stock.Querying;
using Ao.Stock.Warehouse;
using System.Threading.Tasks;

namespace TALDAREN.Data.Stressing
{
	/// <summary>
	/// Streams INSERT values straight to Writer instead of building a string, so Create returns
	/// empty and WriteAsync has nothing to write.
	/// </summary>
	internal class DirectDelegateSQLBackup : SQLBackup
	{
		public DirectDelegateSQLBackup(
			IMethodWrapper methodWrapper,
			string table,
			TextWriter textWriter,
			string? database = default) : base(methodWrapper, table, database)
		{
			Writer = textWriter;
		}

		public TextWriter Writer { get; }

		protected override string Create(IEnumerable<object?[]> datas)
		{
			Writer.Write(NamePairs);
			// The count sets where the comma between rows goes, so datas is enumerated twice and
			// must yield the same rows both times.
			var dataCount = datas.Count();

			foreach (var data in datas)
			{
				Writer.Write('(');
				for (var i = 0; i < data.Length; i++)
				{
					if (i != 0)
					{
						Writer.Write(',');
					}

					var source = data[i];
					var value = MethodWrapper.WrapValue(source);

					// MySql treats backslash as an escape, and so does the E'' string that PostgreSql
					// gets for a value with a line break; only there is it doubled.
					var escapeString = MethodWrapper == DefaultMethodWrapper.PostgreSql && value.IndexOfAny(['\r', '\n']) >= 0;
					if (MethodWrapper == DefaultMethodWrapper.MySql || escapeString)
					{
						value = value.Replace("\\", @"\\");
					}

					// Line breaks are escaped, as the data script is replayed one line per command.
					value = value.Replace("\r", @"\r").Replace("\n", @"\n");

					// Quotes inside a quoted literal are doubled, so 'it's' becomes 'it''s';
					// values shorter than three characters are left alone.
					if (value.Length > 2 && value.StartsWith('\'') && value.EndsWith('\''))
					{
						var trimStr = value.Substring(1, value.Length - 2);
						value = "'" + trimStr.Replace("'", @"''") + "'";
					}

					if (escapeString)
					{
						value = "E" + value;
					}

					Writer.Write(value);
				}
				Writer.Write(')');
				dataCount--;
				if (dataCount > 0)
				{
					Writer.Write(',');
				}
			}

			Writer.WriteLine(';');

			return string.Empty;
		}

		protected override Task WriteAsync(string output)
		{
			return Task.CompletedTask;
		}
	}
}
