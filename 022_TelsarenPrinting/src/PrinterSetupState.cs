/*
 * Holds printer, paper, margin, copy and page-range settings, plus computed sizes that account for
 * orientation and margins. The computed properties carry JsonIgnore, so JSON serialization stores
 * only the settable values. Clone makes an independent copy, while CopyFrom overwrites this
 * instance in place so existing references see the new values. Validate enforces the allowed
 * ranges; the setters themselves accept any value.
 */
using System;
using System.Text.Json.Serialization;

namespace Telsaren.Printing;

public sealed class PrinterSetupState
{
	public const double DefaultPaperWidth = 794.0;
	public const double DefaultPaperHeight = 1123.0;
	public const double DefaultMargin = 48.0;

	public string PrinterName { get; set; } = "";
	public string PaperName { get; set; } = "A4";
	public double PaperWidth { get; set; } = DefaultPaperWidth;
	public double PaperHeight { get; set; } = DefaultPaperHeight;
	public int Orientation { get; set; }
	public double LeftMargin { get; set; } = DefaultMargin;
	public double TopMargin { get; set; } = DefaultMargin;
	public double RightMargin { get; set; } = DefaultMargin;
	public double BottomMargin { get; set; } = DefaultMargin;
	public int Copies { get; set; } = 1;
	public int FirstPage { get; set; }
	public int LastPage { get; set; } = -1;

	[JsonIgnore]
	public double EffectivePaperWidth => Orientation == 1 ? PaperHeight : PaperWidth;

	[JsonIgnore]
	public double EffectivePaperHeight => Orientation == 1 ? PaperWidth : PaperHeight;

	[JsonIgnore]
	public double PrintableWidth => Math.Max(0, EffectivePaperWidth - LeftMargin - RightMargin);

	[JsonIgnore]
	public double PrintableHeight => Math.Max(0, EffectivePaperHeight - TopMargin - BottomMargin);

	public PrinterSetupState Clone() => new()
	{
		PrinterName = PrinterName,
		PaperName = PaperName,
		PaperWidth = PaperWidth,
		PaperHeight = PaperHeight,
		Orientation = Orientation,
		LeftMargin = LeftMargin,
		TopMargin = TopMargin,
		RightMargin = RightMargin,
		BottomMargin = BottomMargin,
		Copies = Copies,
		FirstPage = FirstPage,
		LastPage = LastPage
	};

	public void CopyFrom(PrinterSetupState other)
	{
		PrinterName = other.PrinterName;
		PaperName = other.PaperName;
		PaperWidth = other.PaperWidth;
		PaperHeight = other.PaperHeight;
		Orientation = other.Orientation;
		LeftMargin = other.LeftMargin;
		TopMargin = other.TopMargin;
		RightMargin = other.RightMargin;
		BottomMargin = other.BottomMargin;
		Copies = other.Copies;
		FirstPage = other.FirstPage;
		LastPage = other.LastPage;
	}

	public void Validate()
	{
		if (!double.IsFinite(PaperWidth) || PaperWidth <= 0)
			throw new InvalidOperationException("PrinterSetup.PaperWidth must be a finite value greater than zero.");
		if (!double.IsFinite(PaperHeight) || PaperHeight <= 0)
			throw new InvalidOperationException("PrinterSetup.PaperHeight must be a finite value greater than zero.");
		if (!double.IsFinite(LeftMargin) || LeftMargin < 0 ||
			!double.IsFinite(TopMargin) || TopMargin < 0 ||
			!double.IsFinite(RightMargin) || RightMargin < 0 ||
			!double.IsFinite(BottomMargin) || BottomMargin < 0)
		{
			throw new InvalidOperationException("PrinterSetup margins must be finite values greater than or equal to zero.");
		}
		// The margins are compared against the effective sizes, so a setup that is valid in one
		// orientation can fail in the other; passing this check keeps both printable sizes above
		// zero.
		if (LeftMargin + RightMargin >= EffectivePaperWidth || TopMargin + BottomMargin >= EffectivePaperHeight)
			throw new InvalidOperationException("PrinterSetup margins must leave a printable area.");
		if (Copies <= 0)
			throw new InvalidOperationException("PrinterSetup.Copies must be greater than zero.");
		if (FirstPage < 0)
			throw new InvalidOperationException("PrinterSetup.FirstPage must be greater than or equal to zero.");
		// -1 is the only negative LastPage allowed, and it matches the property's initial value.
		if (LastPage < -1)
			throw new InvalidOperationException("PrinterSetup.LastPage must be -1 or greater than or equal to zero.");
	}
}
