// Stand-in for Xceed's DocX package (Xceed.Words.NET): the members that CsvToDocxTable calls, on DocumentFormat.OpenXml.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace Xceed.Words.NET
{
	public enum Alignment { left, center, right, both }

	public enum Direction { LeftToRight, RightToLeft }

	public class Formatting
	{
		internal string xml;
	}

	public class FormattedText
	{
		public Formatting formatting;
	}

	public class DocX : IDisposable
	{
		WordprocessingDocument package;

		public static DocX Load(string filename)
		{
			var stream = new MemoryStream();
			using (var file = File.OpenRead(filename))
				file.CopyTo(stream);
			return new DocX { package = WordprocessingDocument.Open(stream, true) };
		}

		W.Body Body => package.MainDocumentPart.Document.Body;

		public List<Table> Tables => Body.Descendants<W.Table>().Select(t => new Table(t)).ToList();

		public void ReplaceText(string searchValue, string newValue)
		{
			foreach (var paragraph in Body.Descendants<W.Paragraph>())
			{
				var texts = paragraph.Descendants<W.Text>().ToList();
				Func<int, int> find = from => string.Concat(texts.Select(t => t.Text)).IndexOf(searchValue, from, StringComparison.Ordinal);
				for (int at = find(0); at >= 0; at = find(at + newValue.Length))
				{
					int offset = 0;
					bool placed = false;
					foreach (var text in texts)
					{
						var old = text.Text;
						int start = Math.Max(at - offset, 0), end = Math.Min(at + searchValue.Length - offset, old.Length);
						offset += old.Length;
						if (start < end)
						{
							text.Text = old.Substring(0, start) + (placed ? "" : newValue) + old.Substring(end);
							text.Space = SpaceProcessingModeValues.Preserve;
							placed = true;
						}
					}
				}
			}
		}

		public void SaveAs(string filename)
		{
			package.Clone(filename).Dispose();
		}

		public void Dispose()
		{
			package.Dispose();
		}
	}

	public class Table
	{
		readonly W.Table element;

		internal Table(W.Table element)
		{
			this.element = element;
		}

		public string TableCaption => element.GetFirstChild<W.TableProperties>()?.TableCaption?.Val?.Value;

		public List<Row> Rows => element.Elements<W.TableRow>().Select(r => new Row(r)).ToList();

		public int RowCount => Rows.Count;

		public int ColumnCount => element.GetFirstChild<W.TableGrid>().Elements<W.GridColumn>().Count();

		/// <summary>
		/// keepFormatting is ignored: the appended copy always keeps every property of the source
		/// row, whereas DocX strips the copy's run formatting when keepFormatting is false.
		/// </summary>
		public Row InsertRow(Row row, bool keepFormatting)
		{
			return new Row(element.AppendChild((W.TableRow)row.element.CloneNode(true)));
		}

		public void MergeCellsInColumn(int columnIndex, int startRow, int endRow)
		{
			var rows = Rows;
			for (int i = startRow; i <= endRow; i++)
				rows[i].Cells[columnIndex].Properties.VerticalMerge = new W.VerticalMerge { Val = i == startRow ? W.MergedCellValues.Restart : W.MergedCellValues.Continue };
		}
	}

	public class Row
	{
		internal readonly W.TableRow element;

		internal Row(W.TableRow element)
		{
			this.element = element;
		}

		public List<Cell> Cells => element.Elements<W.TableCell>().Select(c => new Cell(c)).ToList();

		public int ColumnCount => Cells.Sum(c => c.Span);

		public void Remove()
		{
			element.Remove();
		}

		public void MergeCells(int startIndex, int endIndex)
		{
			var cells = Cells;
			int span = cells[startIndex].Span;
			for (int i = startIndex + 1; i <= endIndex; i++)
			{
				span += cells[i].Span;
				foreach (var paragraph in cells[i].element.Elements<W.Paragraph>().ToList())
				{
					paragraph.Remove();
					cells[startIndex].element.Append(paragraph);
				}
				cells[i].element.Remove();
			}
			cells[startIndex].Properties.GridSpan = new W.GridSpan { Val = span };
		}
	}

	public class Cell
	{
		internal readonly W.TableCell element;

		internal Cell(W.TableCell element)
		{
			this.element = element;
		}

		public List<Paragraph> Paragraphs => element.Elements<W.Paragraph>().Select(p => new Paragraph(p)).ToList();

		internal int Span => element.TableCellProperties?.GridSpan?.Val?.Value ?? 1;

		internal W.TableCellProperties Properties => element.TableCellProperties ?? (element.TableCellProperties = new W.TableCellProperties());
	}

	public class Paragraph
	{
		readonly W.Paragraph element;

		internal Paragraph(W.Paragraph element)
		{
			this.element = element;
		}

		W.ParagraphProperties Properties => element.ParagraphProperties ?? (element.ParagraphProperties = new W.ParagraphProperties());

		public string Text => string.Concat(element.Descendants<W.Text>().Select(t => t.Text));

		public Alignment Alignment
		{
			get
			{
				Alignment alignment;
				Enum.TryParse(element.ParagraphProperties?.Justification?.Val?.InnerText, out alignment);
				return alignment;
			}
			set { Properties.Justification = new W.Justification { Val = new W.JustificationValues(value.ToString()) }; }
		}

		public Direction Direction
		{
			get { return element.ParagraphProperties?.BiDi == null ? Direction.LeftToRight : Direction.RightToLeft; }
			set { Properties.BiDi = value == Direction.RightToLeft ? new W.BiDi() : null; }
		}

		/// <summary>
		/// Each item holds only the run's properties as XML, or null formatting; DocX's MagicText
		/// also gives each item its text.
		/// </summary>
		public List<FormattedText> MagicText => element.Elements<W.Run>().Select(r => new FormattedText { formatting = r.RunProperties == null ? null : new Formatting { xml = r.RunProperties.OuterXml } }).ToList();

		public void Append(string text)
		{
			Append(text, null);
		}

		public void Append(string text, Formatting formatting)
		{
			var run = element.AppendChild(new W.Run(new W.Text(text) { Space = SpaceProcessingModeValues.Preserve }));
			if (formatting != null)
				run.PrependChild(new W.RunProperties(formatting.xml));
		}

		/// <summary>
		/// trackChanges is ignored here and the paragraph is removed outright, while DocX marks it
		/// as a tracked deletion when it is true.
		/// </summary>
		public void Remove(bool trackChanges)
		{
			if (element.Parent is W.TableCell && element.Parent.Elements<W.Paragraph>().Count() == 1)
				element.RemoveAllChildren<W.Run>();
			else
				element.Remove();
		}
	}
}
