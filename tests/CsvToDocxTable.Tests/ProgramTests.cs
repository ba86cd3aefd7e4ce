/*
 * Runs the built CsvToDocxTable program end to end. Each test writes a Word template and its CSV
 * files into a temporary folder, runs the executable through Run, then checks the printed text or
 * reads out.docx back through Read. Para, RowOf and TableOf build body elements, Template saves
 * them as t.docx, and Csv writes the lines. The tests use -r for search and replacement pairs, -c
 * for CSV files named tbl_ plus a table caption, -d to delete those files and -m to merge marked
 * cells.
 */
using System.Diagnostics;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Xunit;

namespace CsvToDocxTable.Tests
{
	// Each test writes its own template and runs the built program under mono, as a user does.
	public class ProgramTests
	{
		/// <summary>
		/// xUnit makes a new instance for each test, so this initializer gives every test its own
		/// folder, and files named t.docx or out.docx never clash between tests.
		/// </summary>
		readonly string folder = Directory.CreateTempSubdirectory().FullName;

		string PathOf(string name) => Path.Combine(folder, name);

		static Paragraph Para(params string[] runs) => new Paragraph(runs.Select(t => new Run(new Text(t))));

		static TableRow RowOf(params Paragraph[] cells) => new TableRow(cells.Select(p => new TableCell(p)));

		/// <summary>
		/// The caption is what the program matches against the CSV name: tbl_Staff.csv fills the
		/// table captioned Staff. The grid gets one GridColumn per column.
		/// </summary>
		static Table TableOf(string caption, int columns, params TableRow[] rows) => new Table(new OpenXmlElement[] { new TableProperties(new TableCaption { Val = caption }), new TableGrid(Enumerable.Range(0, columns).Select(i => new GridColumn())) }.Concat(rows));

		string Template(params OpenXmlElement[] body)
		{
			// Disposing the document writes the package to disk, which must happen before the path
			// is handed to the program.
			using (var document = WordprocessingDocument.Create(PathOf("t.docx"), WordprocessingDocumentType.Document))
				document.AddMainDocumentPart().Document = new Document(new Body(body));
			return PathOf("t.docx");
		}

		string Csv(string name, params string[] lines)
		{
			File.WriteAllLines(PathOf(name), lines);
			return PathOf(name);
		}

		Body Read()
		{
			using (var document = WordprocessingDocument.Open(PathOf("out.docx"), false))
				return (Body)document.MainDocumentPart.Document.Body.CloneNode(true);
		}

		// Runs the program with -t template -f out.docx and the given arguments; returns what it printed.
		string Run(string template, params string[] args)
		{
			var start = new ProcessStartInfo("mono") { RedirectStandardOutput = true, RedirectStandardError = true };
			// The path climbs from the test output folder to the Debug net48 build of the program,
			// so that project must be built first.
			start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "../../../../../CsvToDocxTable/bin/Debug/net48/CsvToDocxTable.exe"));
			foreach (var arg in new[] { "-t", template, "-f", PathOf("out.docx") }.Concat(args))
				start.ArgumentList.Add(arg);
			// Sets the child's locale to UTF-8 so the Cyrillic messages compared below come
			// through intact.
			start.Environment["LANG"] = "C.UTF-8";
			using (var process = Process.Start(start))
			{
				// Standard output and standard error are joined, so the asserts don't depend on
				// which stream a message went to.
				var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
				process.WaitForExit();
				return output;
			}
		}

		[Fact]
		public void ReplacesTextsInTheSavedCopyOnly()
		{
			// {DATE} is split across two runs. In the joined text "Date: {DATE}." it starts at 6:
			// the first run keeps "Date: " plus the value, and the second loses its first 3
			// characters to leave ".".
			var template = Template(Para("Date: {DA", "TE}."), Para("{WHO} signs"));
			var before = File.ReadAllBytes(template);
			Run(template, "-r", "{DATE}", "11.12.2026", "{WHO}", "Ivan");
			Assert.Equal(new[] { "Date: 11.12.2026.", "Ivan signs" }, Read().Elements<Paragraph>().Select(p => p.InnerText));
			// The template's bytes must not change, because only the saved copy is edited.
			Assert.Equal(before, File.ReadAllBytes(template));
		}

		[Fact]
		public void FillsTheCaptionedTableAndReportsAMissingOne()
		{
			var cell = new Paragraph(new ParagraphProperties(new Justification { Val = JustificationValues.Center }), new Run(new RunProperties(new Bold()), new Text("x")));
			// No table is captioned Nope, so the program reports it and goes on to tbl_Staff.csv.
			// Cells are separated by '~'.
			var missing = Csv("tbl_Nope.csv", "a~b");
			var staff = Csv("tbl_Staff.csv", "Ann~Dev", "Bob~QA");
			// The second template row is the pattern: each CSV line becomes a copy of it with
			// centered, bold text, and the pattern row itself is gone, leaving 3 rows.
			var output = Run(Template(TableOf("Staff", 2, RowOf(Para("Name"), Para("Role")), RowOf(cell, (Paragraph)cell.CloneNode(true)))), "-c", missing, staff);
			Assert.Contains("Не найдена таблица Nope в текущем документе.", output);
			var rows = Read().Descendants<TableRow>().ToList();
			Assert.Equal(new[] { "Name|Role", "Ann|Dev", "Bob|QA" }, rows.Select(r => string.Join("|", r.Elements<TableCell>().Select(c => c.InnerText))));
			foreach (var paragraph in rows.Skip(1).SelectMany(r => r.Descendants<Paragraph>()))
			{
				Assert.Equal(JustificationValues.Center, paragraph.ParagraphProperties.Justification.Val.Value);
				Assert.NotNull(paragraph.GetFirstChild<Run>().RunProperties.Bold);
			}
			Assert.True(File.Exists(staff));
		}

		[Fact]
		public void DeletesTheCsvFiles()
		{
			var staff = Csv("tbl_Staff.csv", "Ann");
			var template = Template(TableOf("Staff", 1, RowOf(Para("Name")), RowOf(Para("x"))));
			// With out.docx placed in a folder that doesn't exist, the save fails, and -d must
			// leave the CSV in place. Only the second, successful run deletes it.
			Run(template, "-c", staff, "-d", "-f", PathOf("none/out.docx"));
			Assert.True(File.Exists(staff));
			Run(template, "-c", staff, "-d");
			Assert.False(File.Exists(staff));
		}

		[Fact]
		public void MergesMarkedCellsUpAndLeft()
		{
			// #^# merges a cell with the one above and #<# with the one to its left. Column 0 of
			// rows 1 to 3 becomes Restart, Continue, Continue, and row 4 becomes a single cell "h"
			// spanning 3 columns.
			var grid = Csv("tbl_Grid.csv", "a~b~c", "#^#~d~e", "#^#~f~g", "h~#<#~#<#");
			var output = Run(Template(TableOf("Grid", 3, RowOf(Para("A"), Para("B"), Para("C")), RowOf(Para("x"), Para("x"), Para("x")))), "-c", grid, "-m");
			var rows = Read().Descendants<TableRow>().ToList();
			Assert.Equal(new[] { MergedCellValues.Restart, MergedCellValues.Continue, MergedCellValues.Continue }, rows.Skip(1).Take(3).Select(r => r.GetFirstChild<TableCell>().TableCellProperties.VerticalMerge.Val.Value));
			var merged = Assert.Single(rows[4].Elements<TableCell>());
			Assert.Equal("h", merged.InnerText);
			Assert.Equal(3, merged.TableCellProperties.GridSpan.Val.Value);
			Assert.Contains("column[2] MergeCells(0, 2)", output);
		}

		[Fact]
		public void RefusesAMissingOrNonDocxTemplate()
		{
			// A template that is missing, or that doesn't end in .docx, is reported by name, and
			// no output is written.
			Assert.Contains("Отсутствует файл шаблона: " + PathOf("none.docx"), Run(PathOf("none.docx")));
			File.WriteAllText(PathOf("t.txt"), "text");
			Assert.Contains("Неверный формат (.txt) файла шаблона: " + PathOf("t.txt"), Run(PathOf("t.txt")));
			Assert.False(File.Exists(PathOf("out.docx")));
		}

		[Fact]
		public void ReportsAnErrorThroughTheMessageBox()
		{
			var output = Run(Template(Para("text")), "-c", Csv("a.csv", "x"));
			Assert.Contains("ArgumentOutOfRangeException", output);
			Assert.False(File.Exists(PathOf("out.docx")));
		}
	}
}
