/*
 * Fills a Word template from the command line: it loads a .docx, replaces given texts, fills
 * captioned tables from '~'-separated CSV lines, can merge cells that hold marker texts, then
 * saves the result. Init parses the arguments into the static fields and Check validates them.
 * Main then runs the steps in a fixed order on the one shared document, and SaveAndOpen finishes
 * by disposing it. Any exception that escapes a step is shown to the user in a message box.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xceed.Words.NET;

namespace CsvToDocxTable
{
	class Program
	{

		/// <summary>
		/// A cell whose first paragraph text equals this marker is merged with the nearest unmarked
		/// cell to its left.
		/// </summary>
		static string hmerge = "#<#";
		/// <summary>
		/// A cell whose first paragraph text equals this marker is merged with the nearest unmarked
		/// cell above it.
		/// </summary>
		static string vmerge = "#^#";

		static FileInfo tmpl; //-t template       - 1. Путь к файлу шаблона                               | обязательно
		static FileInfo docx; //-f dest            - 2. Путь к создаваемому файлу                          | обязательно

		static List<FileInfo> csvs; //-c file01.csv file02.csv file# - 3. Пути к таблицам                                 | по умолчанию, пустое
		static List<FileInfo> dcsvs; //Таблицы, удаляемые после сохранения документа

		static DocX document; //Документ-шаблон
		static bool start;  //-s                  - 4. Если этот флаг указан, то документ будет открыт   | опционально
		static bool merge;  //-m                  - 5. Если этот флаг указан, то ячейки таблиц будут слиты | опционально
		static bool delcs;  //-d                  - 6. Если этот флаг указан, то таблицы будут удалены     | опционально

		static Dictionary<string, string> rtxts;//-r abc a2c -ff fff        - 7. Какие тексты заменяем на какие              | опционально

		static void Main(string[] args)
		{
			try
			{
				Init(args);
				if (!Check())
					return;

				// Check has confirmed the template exists and ends in .docx; the output path is
				// not checked.
				document = DocX.Load(tmpl.FullName);

				TextReplace(document);

				CsvToDocxTable(document);

				VMergeCells(document);

				HMergeCells(document);

				SaveAndOpen(document);

			}
			catch (Exception e)
			{
				System.Windows.MessageBox.Show(e.ToString(), "");
			}
		}

		private static void Init(string[] args)
		{
			tmpl = null;
			docx = null;
			csvs = new List<FileInfo>();
			dcsvs = new List<FileInfo>();
			rtxts = new Dictionary<string, string>();
			start = false;
			merge = false;
			delcs = false;
			// r and c record whether -r or -c is the active list option. Each recognised option
			// resets both, and any other argument goes to the CSV list or the replacement pairs.
			bool r = false;
			bool c = false;
			// An exception here, such as a missing value after -t, is printed and parsing stops,
			// keeping whatever was parsed so far.
			try
			{
				for (int i = 0; i < args.Length; i++)
				{
					if (args[i] == "-t")
					{
						r = false;
						c = false;
						tmpl = new FileInfo(args[++i]);
					}
					else if (args[i] == "-f")
					{
						r = false;
						c = false;
						docx = new FileInfo(args[++i]);
					}
					else if (args[i] == "-s")
					{
						r = false;
						c = false;
						start = true;
					}
					else if (args[i] == "-m")
					{
						r = false;
						c = false;
						merge = true;
					}
					else if (args[i] == "-d")
					{
						r = false;
						c = false;
						delcs = true;
					}
					else if (args[i] == "-c")
					{
						r = false;
						c = true;
					}
					else if (args[i] == "-r")
					{
						r = true;
						c = false;
					}
					else if (c)
						csvs.Add(new FileInfo(args[i]));
					else if (r)
					{
						// Pairs are read two at a time, so "-r abc a2c -ff fff" gives abc→a2c and
						// -ff→fff; a repeated key keeps the later value.
						rtxts[args[i]] = args[i + 1];
						i += 1;
					}
				}
			}
			catch (Exception e)
			{
				Console.WriteLine(e);
			}
		}

		static bool Check()
		{
			// Without both required paths the program ends with no message.
			if (tmpl == null || docx == null)
				return false;
			if (!tmpl.Exists)
			{
				Console.WriteLine(string.Format("Отсутствует файл шаблона: {0}", tmpl));
				return false;
			}
			if (tmpl.Extension != ".docx")
			{
				Console.WriteLine(string.Format("Неверный формат ({0}) файла шаблона: {1}", tmpl.Extension, tmpl));
				return false;
			}
			return true;
		}

		static void TextReplace(DocX document)
		{
			foreach (var rt in rtxts)
			{
				document.ReplaceText(rt.Key, rt.Value);
			}
		}

		static void CsvToDocxTable(DocX document)
		{
			foreach (var csv in csvs)
			{
				// The table is found by caption: the file name without extension, minus its first
				// four characters, so "tbl_Orders.csv" looks for caption "Orders".
				var tname = Path.GetFileNameWithoutExtension(csv.Name).Substring(4);
				var table = document.Tables.FirstOrDefault(t => t.TableCaption == tname);
				if (table == null)
				{
					Console.WriteLine(string.Format("Не найдена таблица {0} в текущем документе.", tname));
					continue;
				}
				// Tables need at least two rows, since the last row is used as the template for
				// data rows.
				if (table.RowCount <= 1)
				{
					continue;
				}

				var row = table.Rows.Last();
				var data = File.ReadAllLines(csv.FullName);
				if (delcs)
				{
					dcsvs.Add(csv);
				}

				// Alignment, direction and text formatting are taken per column from the template
				// row. A column whose cell fails here keeps default values and null formatting.
				Formatting[] formatings = new Formatting[row.ColumnCount];
				Alignment[] alignments = new Alignment[row.ColumnCount];
				Direction[] directions = new Direction[row.ColumnCount];
				for (int i = 0; i < row.Cells.Count; i++)
				{
					try
					{
						alignments[i] = row.Cells[i].Paragraphs.First().Alignment;
						directions[i] = row.Cells[i].Paragraphs.First().Direction;
						formatings[i] = row.Cells[i].Paragraphs.First().MagicText.First().formatting;
					}
					catch (Exception e)
					{
						Console.WriteLine(e);
					}
				}

				// The template row is removed, then copied once per CSV line, so the data rows
				// fill the table starting at row 1.
				row.Remove();

				for (int i = 0; i < data.Length; i++)
				{
					table.InsertRow(row, true);
				}

				for (int i = 0; i < data.Length; i++)
				{
					var newrow = table.Rows[i + 1];
					// Extra fields past the cell count are ignored; cells past the last field keep
					// the copied template-row content.
					var cels = data[i].Split('~');
					for (int j = 0; j < Math.Min(cels.Length, newrow.Cells.Count); j++)
					{
						newrow.Cells[j].Paragraphs.First().Remove(false);
						newrow.Cells[j].Paragraphs[0].Direction = directions[j];
						newrow.Cells[j].Paragraphs[0].Alignment = alignments[j];
						if (formatings[j] != null)
							newrow.Cells[j].Paragraphs[0].Append(cels[j], formatings[j]);
						else
							newrow.Cells[j].Paragraphs.First().Append(cels[j]);
					}
				}
			}
		}

		static void VMergeCells(DocX document)
		{
			if (!merge)
				return;
			foreach (var table in document.Tables)
			{
				for (int j = 0; j < table.ColumnCount; j++)
				{
					// Rows are scanned bottom-up, so the lowest marker of a run starts the merge.
					for (int i = table.RowCount - 1; i >= 0; i--)
					{
						try
						{
							if (table.Rows[i].Cells[j].Paragraphs.Count == 0)
								continue;
							if (!table.Rows[i].Cells[j].Paragraphs[0].Text.Equals(vmerge))
							{
								continue;
							}
						}
						catch
						{
							continue;
						}
						int start = i;
						int end = i;

						// Markers are cleared upward until a cell without the marker is found, so
						// the outer loop ignores them later. For example, with markers in rows 3
						// and 4 and "A" in row 2, rows 2 to 4 are merged.
						do
						{
							table.Rows[start].Cells[j].Paragraphs.First().Remove(false);
							start -= 1;
						}
						while (table.Rows[start].Cells[j].Paragraphs[0].Text.Equals(vmerge));

						table.MergeCellsInColumn(j, start, end);
						Console.WriteLine(String.Format("column[{0}] MergeCellsInColumn({1}, {2}, {3})", j, j, start, end));
					}
				}
			}
		}

		static void HMergeCells(DocX document)
		{
			if (!merge)
				return;
			foreach (var table in document.Tables)
			{
				foreach (var row in table.Rows)
				{
					// Cells are scanned right to left, so with "X" in cell 0 and markers in cells
					// 1 and 2, cells 0 to 2 merge, and the cleared markers are not matched again.
					for (int j = row.ColumnCount - 1; j >= 0; j--)
					{
						try
						{
							if (row.Cells[j].Paragraphs.Count == 0)
								continue;
							if (!row.Cells[j].Paragraphs[0].Text.Equals(hmerge))
							{
								continue;
							}
						}
						catch
						{
							continue;
						}
						int start = j;
						int end = j;

						do
						{
							row.Cells[start].Paragraphs.First().Remove(false);
							start -= 1;
						}
						while (row.Cells[start].Paragraphs[0].Text.Equals(hmerge));

						row.MergeCells(start, end);
						Console.WriteLine(String.Format("column[{0}] MergeCells({1}, {2})", j, start, end));
					}
				}
			}
		}

		static void SaveAndOpen(DocX document)
		{
			// The document is disposed after saving. The CSVs are deleted only if SaveAs returns,
			// because an exception skips the rest.
			using (document)
			{
				document.SaveAs(docx.FullName);
			}
			foreach (var csv in dcsvs)
				csv.Delete();
			if (start)
			{
				Process.Start(docx.FullName);
			}
		}
	}
}
