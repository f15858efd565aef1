using Avalonia.Media;

namespace Scribe.Avalonia.Desktop.Resources;

/// <summary>
/// Named brush & color identifiers for the Stylus design system.
/// </summary>
public static class Stylus
{
	// ── Text ─────────────────────────────────────────────────────────

	/// <summary>Default body / primary text on surfaces.</summary>
	public const string TextDefaultBrush = nameof(TextDefaultBrush);

	/// <summary>De-emphasized / secondary text on surfaces.</summary>
	public const string TextDimBrush = nameof(TextDimBrush);

	/// <summary>Placeholder / hint text in inputs.</summary>
	public const string TextPlaceholderBrush = nameof(TextPlaceholderBrush);

	/// <summary>Informational text on surfaces.</summary>
	public const string TextInfoBrush = nameof(TextInfoBrush);

	/// <summary>Emphasized informational text — overlines, labels, section headers.</summary>
	public const string TextInfoStrongBrush = nameof(TextInfoStrongBrush);

	/// <summary>Error text on surfaces.</summary>
	public const string TextErrorBrush = nameof(TextErrorBrush);

	/// <summary>Emphasized error text — labels, subtitles.</summary>
	public const string TextErrorStrongBrush = nameof(TextErrorStrongBrush);

	/// <summary>Warning text on surfaces.</summary>
	public const string TextWarningBrush = nameof(TextWarningBrush);

	/// <summary>Emphasized warning text — overlines, labels.</summary>
	public const string TextWarningStrongBrush = nameof(TextWarningStrongBrush);

	/// <summary>Success text on surfaces.</summary>
	public const string TextSuccessBrush = nameof(TextSuccessBrush);

	/// <summary>Emphasized success text — overlines, labels.</summary>
	public const string TextSuccessStrongBrush = nameof(TextSuccessStrongBrush);

	/// <summary>Text on general solid-colored / element surfaces.</summary>
	public const string TextOnElementBrush = nameof(TextOnElementBrush);

	/// <summary>De-emphasized text on general solid-colored / element surfaces.</summary>
	public const string TextOnElementDimBrush = nameof(TextOnElementDimBrush);

	/// <summary>Text on Primary-themed elements.</summary>
	public const string TextOnPrimaryBrush = nameof(TextOnPrimaryBrush);

	/// <summary>Text on Error-themed elements.</summary>
	public const string TextOnErrorBrush = nameof(TextOnErrorBrush);

	/// <summary>Text on Warning-themed elements.</summary>
	public const string TextOnWarningBrush = nameof(TextOnWarningBrush);

	/// <summary>Text on Success-themed elements.</summary>
	public const string TextOnSuccessBrush = nameof(TextOnSuccessBrush);

	// ── Border ───────────────────────────────────────────────────────

	/// <summary>Default borders — dividers, cards, list rows, inputs.</summary>
	public const string BorderDefaultBrush = nameof(BorderDefaultBrush);

	/// <summary>De-emphasized borders — subtle separators.</summary>
	public const string BorderDimBrush = nameof(BorderDimBrush);

	/// <summary>Emphasized borders — selected states.</summary>
	public const string BorderEmphasisBrush = nameof(BorderEmphasisBrush);

	/// <summary>Error borders — invalid input, error state.</summary>
	public const string BorderErrorBrush = nameof(BorderErrorBrush);

	/// <summary>Focus-ring borders — keyboard-focused inputs.</summary>
	public const string BorderFocusBrush = nameof(BorderFocusBrush);

	/// <summary>Informational borders — status cards.</summary>
	public const string BorderInfoBrush = nameof(BorderInfoBrush);

	/// <summary>Success borders — status cards.</summary>
	public const string BorderSuccessBrush = nameof(BorderSuccessBrush);

	/// <summary>Warning borders — status cards.</summary>
	public const string BorderWarningBrush = nameof(BorderWarningBrush);

	// ── Background ───────────────────────────────────────────────────

	/// <summary>Modal scrim overlay behind modals / dialogs.</summary>
	public const string BackgroundScrimBrush = nameof(BackgroundScrimBrush);

	/// <summary>Elevated background — modals, floating menus.</summary>
	public const string BackgroundElevatedBrush = nameof(BackgroundElevatedBrush);

	/// <summary>Default content card / group surface.</summary>
	public const string BackgroundSurfaceDefaultBrush = nameof(BackgroundSurfaceDefaultBrush);

	/// <summary>Dim content card / group surface — de-emphasized card.</summary>
	public const string BackgroundSurfaceDimBrush = nameof(BackgroundSurfaceDimBrush);

	/// <summary>Neutral content card / group surface.</summary>
	public const string BackgroundSurfaceNeutralBrush = nameof(BackgroundSurfaceNeutralBrush);

	/// <summary>Informational content card / group surface.</summary>
	public const string BackgroundSurfaceInfoBrush = nameof(BackgroundSurfaceInfoBrush);

	/// <summary>Error content card / group surface.</summary>
	public const string BackgroundSurfaceErrorBrush = nameof(BackgroundSurfaceErrorBrush);

	/// <summary>Warning content card / group surface.</summary>
	public const string BackgroundSurfaceWarningBrush = nameof(BackgroundSurfaceWarningBrush);

	/// <summary>Success content card / group surface.</summary>
	public const string BackgroundSurfaceSuccessBrush = nameof(BackgroundSurfaceSuccessBrush);

	/// <summary>Primary interactive element background.</summary>
	public const string BackgroundElementPrimaryBrush = nameof(BackgroundElementPrimaryBrush);

	/// <summary>Lighter variant of primary element.</summary>
	public const string BackgroundElementPrimaryLighterBrush = nameof(BackgroundElementPrimaryLighterBrush);

	/// <summary>Darker variant of primary element.</summary>
	public const string BackgroundElementPrimaryDarkerBrush = nameof(BackgroundElementPrimaryDarkerBrush);

	/// <summary>Error element — destructive actions.</summary>
	public const string BackgroundElementErrorBrush = nameof(BackgroundElementErrorBrush);

	/// <summary>Lighter variant of error element.</summary>
	public const string BackgroundElementErrorLighterBrush = nameof(BackgroundElementErrorLighterBrush);

	/// <summary>Darker variant of error element.</summary>
	public const string BackgroundElementErrorDarkerBrush = nameof(BackgroundElementErrorDarkerBrush);

	/// <summary>Warning element.</summary>
	public const string BackgroundElementWarningBrush = nameof(BackgroundElementWarningBrush);

	/// <summary>Lighter variant of warning element.</summary>
	public const string BackgroundElementWarningLighterBrush = nameof(BackgroundElementWarningLighterBrush);

	/// <summary>Darker variant of warning element.</summary>
	public const string BackgroundElementWarningDarkerBrush = nameof(BackgroundElementWarningDarkerBrush);

	/// <summary>Success element.</summary>
	public const string BackgroundElementSuccessBrush = nameof(BackgroundElementSuccessBrush);

	/// <summary>Lighter variant of success element.</summary>
	public const string BackgroundElementSuccessLighterBrush = nameof(BackgroundElementSuccessLighterBrush);

	/// <summary>Darker variant of success element.</summary>
	public const string BackgroundElementSuccessDarkerBrush = nameof(BackgroundElementSuccessDarkerBrush);

	// ── Style class tokens ───────────────────────────────────────────

	/// <summary>Themed style class.</summary>
	public const string ThemedClass = "Themed";

	/// <summary>Primary button style.</summary>
	public const string PrimaryClass = "Primary";

	/// <summary>Secondary button style.</summary>
	public const string SecondaryClass = "Secondary";

	/// <summary>Danger button style, for destructive actions.</summary>
	public const string DangerClass = "Danger";

	/// <summary>Warning button style, for cautionary actions.</summary>
	public const string WarningClass = "Warning";

	/// <summary>Ghost button style.</summary>
	public const string GhostClass = "Ghost";

	/// <summary>Borderless button style.</summary>
	public const string BorderlessButtonClass = "Borderless";

	/// <summary>Link button style.</summary>
	public const string LinkButtonClass = "Link";

	/// <summary>Mini button style.</summary>
	public const string MiniButtonClass = "Mini";
}
