/*
 * Maps an incoming old value to a replacement through a lookup table loaded once per instance,
 * either from key/value text files or from a CSV file. FindValue builds the table on first use via
 * GetMapping, then looks up the old value's string form, yielding null for a null old value or a
 * missing key. The comparer follows IgnoreCase, and the table is kept for the life of the
 * instance, so later changes to the files are not seen.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using BrineRia.Common.Utils;
using BrineRia.Common.Utils.Csv;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using BrineRia.SharePointExtensions.Provisioning.Utilities;

namespace BrineRia.SharePointExtensions.Provisioning.Values {
	internal abstract class MapValue : BaseValue {
		protected MapValue(string name)
			: base(name) {
		}

		protected override object GetValue(SetupContext context, object oldValue) {
			return FindValue(context, oldValue);
		}

		protected abstract object FindValue(SetupContext context, object oldValue);
	}


	[SetupValue("FileMap")]
	[DefaultProperty("Path")]
	internal sealed class MapFileValue : MapValue {

		private string url;
		private bool ignoreCase;
		private string separator;
		private string comments;
		private IDictionary<string, string> mapping;

		public MapFileValue()
			: base("FileMap") {
		}

		[Browsable(true)]
		public string Path { get => url; set => url = value; }
		[Browsable(true)]
		public bool IgnoreCase { get => ignoreCase; set => ignoreCase = value; }
		[Browsable(true)]
		public string Separator { get => separator; set => separator = value; }
		[Browsable(true)]
		public string Comments { get => comments; set => comments = value; }

		protected override object FindValue(SetupContext context, object oldValue) {
			this.GetMapping(context);

			string result;

			// Lookup goes through ToString, so an int 5 matches the key "5".
			if (oldValue == null || !mapping.TryGetValue(oldValue.ToString(), out result)) {
				result = null;
			}

			return result;
		}

		private IDictionary<string, string> GetMapping(SetupContext context) {
			// Read assigns the table before reading any file, so a missing file leaves an empty
			// table that is never reread.
			if (mapping == null) {
				var path = context.ResolvePath(Path);

				context.Log.Debug($"Loading mapping from {path} ...");

				this.Read(context);
			}

			return this.mapping;
		}

		private void Read(SetupContext ctx) {
			this.mapping = new Dictionary<string, string>(this.IgnoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);

			var path = ctx.ResolvePath(this.Path);

			if (ctx.Log.IsDebugEnabled) {
				ctx.Log.Debug($"Reading file mappings from {path}");
			}
			// policies diretory
			if (path.Contains("*")) {
				var directory = System.IO.Path.GetDirectoryName(path);
				var filePattern = System.IO.Path.GetFileName(path);
				foreach (var f in System.IO.Directory.GetFiles(directory, filePattern)) {
					this.ReadFile(f);
				}
			}
			else {
				if (!System.IO.File.Exists(path)) {
					if (ctx.Log.IsErrorEnabled) {
						ctx.Log.Error($"Policies in '{path}' not found");
					}
					return;
				}
				this.ReadFile(path);
			}
			
			if (ctx.Log.IsInfoEnabled) {
				ctx.Log.Info($"Read {mapping.Count} policies from {path}");
			}
		}

		private void ReadFile(string path) {
			// Separator defaults to "=" and the comment marker to "#"; both are passed on to
			// IOUtility.
			var values = IOUtility.ReadAsDictionary(path, this.Separator ?? "=", this.Comments ?? "#");

			if (values != null) {
				foreach (var v in values) {
					// Dictionary.Add throws on a key already present, including the same key in
					// two files of a wildcard match, or keys differing only in case when
					// IgnoreCase is set.
					this.mapping.Add(v);
				}
			}
		}
	}


	[DefaultProperty("Path")]
	[SetupValue("CsvFileMap")]
	internal sealed class MapCsvFileValue : MapValue {
		private string url;
		private string keyColumn;
		private string valueColumn;


		private string headers;
		private string separator;
		private bool ignoreCase;

		private IDictionary<string, string> mapping;

		public MapCsvFileValue()
			: base("CsvFileMap") {
		}

		[Browsable(true)]
		public string Path { get => url; set => url = value; }

		[Browsable(true)]
		public string KeyColumn { get => keyColumn; set => keyColumn = value; }

		[Browsable(true)]
		public string ValueColumn { get => valueColumn; set => valueColumn = value; }

		[Browsable(true)]
		public string Headers { get => headers; set => headers = value; }

		[Browsable(true)]
		public string Delimiter { get => separator; set => separator = value; }

		[Browsable(true)]
		public bool IgnoreCase { get => ignoreCase; set => ignoreCase = value; }

		protected override object FindValue(SetupContext context, object oldValue) {
			this.GetMapping(context);

			string result;

			var oldV = oldValue?.ToString();

			if (oldV == null || !mapping.TryGetValue(oldV, out result)) {
				result = null;
			}
			if (context.Log.IsDebugEnabled) {
				context.Log.Debug($"Mapped value {oldValue} to {result}");
			}
			return result;
		}

		private IDictionary<string, string> GetMapping(SetupContext context) {
			if (this.mapping == null) {
				var path = context.ResolvePath(this.Path);

				context.Log.Debug($"Loading mapping from CSV {path} ...");

				// The reader skips empty lines, and only the first character of Delimiter is used.
				var reader = new CsvFileReader(path, EmptyLineBehavior.Ignore);
				if (this.Delimiter != null) {
					reader.Delimiter = this.Delimiter[0];
				}

				string[] headers;

				// Without Headers the first row is the header row, and an empty file gives an
				// empty table; with Headers set, every row, the first included, is data.
				if (this.Headers == null) {
					if (!reader.ReadRow(out headers)) {
						this.mapping = new Dictionary<string, string>(this.IgnoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
						return this.mapping;
					}
				}
				else {
					headers = CommonUtility.SplitParameterList(this.Headers);
				}

				int keyIndex;

				// Columns are named by header or given as a 1-based number: KeyColumn "2" gives
				// index 1, while a name not in the headers or "0" gives -1 and throws below. When
				// unset, the key defaults to the first column and the value to the second.
				if (string.IsNullOrEmpty(KeyColumn)) {
					keyIndex = 0;
				}
				else if (int.TryParse(this.KeyColumn, out keyIndex)) {
					keyIndex = keyIndex - 1;
				}
				else {
					keyIndex = Array.IndexOf(headers, KeyColumn);
				}

				int valueIndex;

				if (string.IsNullOrEmpty(ValueColumn)) {
					valueIndex = 1;
				}
				else if (int.TryParse(this.ValueColumn, out valueIndex)) {
					valueIndex = valueIndex - 1;
				}
				else {
					valueIndex = Array.IndexOf(headers, this.ValueColumn);
				}

				if (keyIndex < 0 || valueIndex < 0) {
					throw new SetupException("CSV Mapping has no Key or Value Column");
				}

				this.mapping = new Dictionary<string, string>(this.IgnoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);


				string[] columns;
				while (reader.ReadRow(out columns)) {
					// Rows too short for the key, rows with an empty key and rows with a key
					// already seen are skipped, so the first row for a key wins; a row that has a
					// key but no value column is also skipped.
					if (columns == null || columns.GetUpperBound(0) < keyIndex) {
						continue;
					}

					var key = columns[keyIndex];
					if (string.IsNullOrEmpty(key)) {
						continue;
					}

					if (mapping.ContainsKey(key)) {
						continue;
					}

					if (columns.GetUpperBound(0) < valueIndex) {
						continue;
					}
					var val = columns[valueIndex];

					mapping.Add(key, val);
				}
			}

			return this.mapping;
		}
		
	}

}
