/*
 * A modal WinForms dialog edits a custom variable's name, unit, description and ordered list of
 * unique decimal values, and a launcher opens the AltaVex desktop app. Every edit to the text
 * boxes re-runs validation: CustomVariableValues.Parse turns the values text into decimals, and
 * its FormatException messages become the red status line and switch the save button off. Saving
 * validates once more and asks the canApply callback, and only then builds a
 * CustomVariableSettings into Result and closes with OK. DesktopLauncher brings an already running
 * desktop process to the front or starts the executable found through PortableDesktopPath.
 */
namespace Telretec.AltaVex.Grasshopper.Plugin;

#pragma warning disable WFO3000
internal sealed class CustomVariableEditor : Form
{
	private readonly CustomVariablePalette _palette;
	private readonly Func<bool> _canApply;
	private readonly Label _status, _count;
	private readonly ToolTip _tips = new() { AutoPopDelay = 15000 };
	private readonly List<Font> _fonts = [];
	/// <summary>
	/// Holds the last successful parse of the values box, or null while any input is invalid;
	/// SaveValues reads it right after revalidating.
	/// </summary>
	private decimal[]? _parsed;
	/// <summary>
	/// Set while NormalizeLines rewrites the text, so the TextChanged it raises does not normalize
	/// and validate a second time.
	/// </summary>
	private bool _normalizing;
	internal TextBox NameInput { get; }
	internal TextBox ValuesInput { get; }
	internal TextBox DescriptionInput { get; }
	internal TextBox UnitInput { get; }
	internal Button SaveValuesButton { get; }
	internal Button DiscardButton { get; }
	/// <summary>
	/// Stays null unless SaveValues succeeded, so callers should read it only after an OK dialog
	/// result.
	/// </summary>
	internal CustomVariableSettings? Result { get; private set; }

	internal CustomVariableEditor(CustomVariableSettings settings, CustomVariablePalette palette, Func<bool>? canApply = null)
	{
		_palette = palette;
		// With no callback, applying is always allowed.
		_canApply = canApply ?? (() => true);
		Text = "AltaVex — Custom variable";
		ClientSize = new Size(620, 680);
		MinimumSize = new Size(560, 560);
		StartPosition = FormStartPosition.CenterParent;
		MinimizeBox = false; MaximizeBox = false; AutoScaleMode = AutoScaleMode.Dpi;
		AutoScaleDimensions = new SizeF(96, 96);
		Font = OwnFont("Segoe UI", 10);
		BackColor = palette.Canvas; ForeColor = palette.Text;

		var header = new Panel { Dock = DockStyle.Top, Height = 94, Padding = new Padding(24, 18, 24, 12), BackColor = palette.Canvas };
		var headingText = new Label { Text = "Custom variable", AutoSize = true, Font = OwnFont("Segoe UI", 21, FontStyle.Bold), ForeColor = palette.Text, Location = new Point(24, 14) };
		var supportingText = new Label { Text = "Use the exact values your study needs.", AutoSize = true, ForeColor = palette.Muted, Location = new Point(27, 62) };
		header.Controls.AddRange(new Control[] { headingText, supportingText });
		NameInput = Input(settings.Name);
		UnitInput = Input(settings.Unit);
		DescriptionInput = Input(settings.Description);
		_tips.SetToolTip(NameInput, "A unique, readable name shown in the study and its results.");
		_tips.SetToolTip(UnitInput, "Optional unit, such as m, degrees or unitless. This label does not convert values.");
		_tips.SetToolTip(DescriptionInput, "Explain what this variable changes. This description is stored with your study data.");

		var details = Card(164);
		var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 4, BackColor = palette.Surface };
		grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 72)); grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 28));
		grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
		grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
		grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
		grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
		grid.Controls.Add(Caption("Variable name"), 0, 0); grid.Controls.Add(Caption("Unit · optional"), 1, 0);
		grid.Controls.Add(NameInput, 0, 1); grid.Controls.Add(UnitInput, 1, 1); NameInput.Margin = new Padding(0, 0, 12, 0); UnitInput.Margin = Padding.Empty;
		grid.Controls.Add(Caption("Description · optional"), 0, 2); grid.SetColumnSpan(grid.GetControlFromPosition(0, 2), 2);
		grid.Controls.Add(DescriptionInput, 0, 3); grid.SetColumnSpan(DescriptionInput, 2); DescriptionInput.Margin = Padding.Empty;
		details.Controls.Add(grid);

		// Existing values are written one per line in invariant format, so they read back through
		// Parse to the same numbers and order.
		ValuesInput = Input(string.Join(Environment.NewLine, settings.Values.Select(CustomVariableValues.Format)));
		ValuesInput.Multiline = true; ValuesInput.AcceptsReturn = true; ValuesInput.AcceptsTab = false;
		ValuesInput.WordWrap = false; ValuesInput.ScrollBars = ScrollBars.Vertical; ValuesInput.Font = OwnFont("Consolas", 11);
		ValuesInput.Dock = DockStyle.Fill;
		_tips.SetToolTip(ValuesInput, "Enter adds a new line. Use a decimal point. Values stay in the order you enter them. Duplicate values are not allowed.");
		var valuesCard = Card(292);
		var values = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, BackColor = palette.Surface };
		values.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
		values.RowStyles.Add(new RowStyle(SizeType.Absolute, 27));
		values.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
		values.RowStyles.Add(new RowStyle(SizeType.Absolute, 47));
		var valueHeading = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, BackColor = palette.Surface };
		valueHeading.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); valueHeading.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
		valueHeading.Controls.Add(Caption("Allowed values"), 0, 0);
		_count = new Label { AutoSize = true, ForeColor = palette.Accent, Margin = Padding.Empty, Padding = new Padding(0, 3, 0, 0) };
		valueHeading.Controls.Add(_count, 1, 0);
		values.Controls.Add(valueHeading, 0, 0);
		values.Controls.Add(new Label { Text = "One number per line. Commas and semicolons also work.", AutoSize = true, ForeColor = palette.Muted, Font = OwnFont("Segoe UI", 9), Margin = Padding.Empty }, 0, 1);
		values.Controls.Add(ValuesInput, 0, 2); ValuesInput.Margin = new Padding(0, 0, 0, 4);
		_status = new Label { Dock = DockStyle.Fill, ForeColor = palette.Muted, Font = OwnFont("Segoe UI", 9), Margin = Padding.Empty, Padding = new Padding(0, 7, 0, 0) };
		values.Controls.Add(_status, 0, 3);
		valuesCard.Controls.Add(values);

		// 窗口较矮时保留底部操作按钮始终可见。
		var content = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(24, 0, 24, 16), BackColor = palette.Canvas };
		var inner = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, BackColor = palette.Canvas };
		inner.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
		// Each card fills its table row, so the absolute row heights set below govern the card
		// size rather than the heights given to Card.
		details.Dock = valuesCard.Dock = DockStyle.Fill;
		details.Margin = new Padding(0, 0, 0, 16); valuesCard.Margin = Padding.Empty;
		inner.RowStyles.Add(new RowStyle(SizeType.Absolute, 180));
		inner.RowStyles.Add(new RowStyle(SizeType.Absolute, 292));
		inner.Controls.Add(details, 0, 0);
		inner.Controls.Add(valuesCard, 0, 1);
		content.Controls.Add(inner);

		var footer = new Panel { Dock = DockStyle.Bottom, Height = 82, Padding = new Padding(24, 17, 24, 17), BackColor = palette.Canvas };
		SaveValuesButton = Button("Save values", true); DiscardButton = Button("Cancel", false);
		SaveValuesButton.Width = 132; DiscardButton.Width = 92; DiscardButton.DialogResult = DialogResult.Cancel;
		var footerActions = new FlowLayoutPanel { Dock = DockStyle.Right, Width = 242, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, BackColor = palette.Canvas };
		footerActions.Controls.Add(SaveValuesButton); footerActions.Controls.Add(DiscardButton);
		var footerRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = palette.Canvas };
		footerRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
		footerRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 242));
		footerRow.Controls.Add(new Label { Text = "Enter → new line\nEsc → cancel", Dock = DockStyle.Fill, ForeColor = palette.Muted, Font = OwnFont("Segoe UI", 9), Padding = new Padding(0, 4, 0, 0), Margin = Padding.Empty }, 0, 0);
		footerActions.Dock = DockStyle.Fill; footerActions.Margin = Padding.Empty;
		footerRow.Controls.Add(footerActions, 1, 0);
		footer.Controls.Add(footerRow);

		// WinForms docks controls from the end of the collection backwards, so header and footer
		// take their edges first and content, added first, fills what is left.
		Controls.Add(content); Controls.Add(footer); Controls.Add(header);
		// Without an accept button, Enter in the values box inserts a line instead of saving; Esc
		// triggers the Cancel button, whose DialogResult closes the dialog.
		AcceptButton = null; CancelButton = DiscardButton;
		foreach (var input in new[] { NameInput, DescriptionInput, UnitInput })
			input.TextChanged += (_, _) => ValidateInputs();
		ValuesInput.TextChanged += (_, _) =>
		{
			if (_normalizing) return;
			// Normalizing runs before validating so that the line endings are settled before Parse
			// reads the text.
			NormalizeLines();
			ValidateInputs();
		};
		SaveValuesButton.Click += (_, _) => SaveValues();
		Shown += (_, _) =>
		{
			var work = Screen.FromControl(this).WorkingArea;
			// Shrinks the minimum size and the window to fit the current screen's working area;
			// for example, on a 600-pixel-high working area the minimum height stays 560 (below
			// 568) and a taller window is cut to 576.
			MinimumSize = new Size(Math.Min(MinimumSize.Width, work.Width - 32), Math.Min(MinimumSize.Height, work.Height - 32));
			if (Width > work.Width - 24 || Height > work.Height - 24) Size = new Size(Math.Min(Width, work.Width - 24), Math.Min(Height, work.Height - 24));
			// Puts the caret at the end of the values list so the user can type the next value
			// straight away.
			ValuesInput.Focus(); ValuesInput.SelectionStart = ValuesInput.TextLength; ValuesInput.SelectionLength = 0;
		};
		ValidateInputs();
	}

	/// <summary>
	/// Converts lone or mixed line breaks, such as pasted "\n", to Environment.NewLine and keeps
	/// the selection on the same characters. Each selection edge is mapped by normalizing the text
	/// before it: for "1\n2" with the caret after "\n" on Windows, the prefix "1\n" becomes
	/// "1\r\n", so the caret moves from 2 to 3.
	/// </summary>
	private void NormalizeLines()
	{
		var original = ValuesInput.Text;
		var normalized = original.ReplaceLineEndings(Environment.NewLine);
		if (original == normalized) return;
		var start = original[..ValuesInput.SelectionStart].ReplaceLineEndings(Environment.NewLine).Length;
		var end = original[..(ValuesInput.SelectionStart + ValuesInput.SelectionLength)].ReplaceLineEndings(Environment.NewLine).Length;
		_normalizing = true;
		try { ValuesInput.Text = normalized; ValuesInput.Select(start, end - start); }
		finally { _normalizing = false; }
	}

	/// <summary>
	/// Values are parsed before the name is checked, so a bad list is reported even while the name
	/// is blank. A blank name is thrown as a FormatException so it shares the error path, which
	/// also resets the count label to "Check inputs".
	/// </summary>
	private void ValidateInputs()
	{
		try
		{
			_parsed = CustomVariableValues.Parse(ValuesInput.Text);
			_count.Text = $"{_parsed.Length:N0} values";
			if (string.IsNullOrWhiteSpace(NameInput.Text)) throw new FormatException("Enter a name for this variable.");
			// Min and Max cannot fail here, because Parse throws on an empty list.
			_status.Text = $"Unique values · {CustomVariableValues.Format(_parsed.Min())} → {CustomVariableValues.Format(_parsed.Max())}. Order is preserved.";
			_status.ForeColor = _palette.Muted; SetSaveEnabled(true);
		}
		catch (FormatException error)
		{
			_parsed = null; _count.Text = "Check inputs"; _status.Text = error.Message; _status.ForeColor = _palette.Danger; SetSaveEnabled(false);
		}
	}

	/// <summary>
	/// The button colours are set by hand because the flat buttons carry explicit back and fore
	/// colours, and this keeps the disabled look in step with Enabled.
	/// </summary>
	private void SetSaveEnabled(bool enabled)
	{
		SaveValuesButton.Enabled = enabled;
		SaveValuesButton.BackColor = enabled ? _palette.Accent : _palette.AccentSoft;
		SaveValuesButton.ForeColor = enabled ? _palette.OnAccent : _palette.Muted;
	}

	private void SaveValues()
	{
		// Parses again so that _parsed matches the current text, not an older edit.
		ValidateInputs();
		if (_parsed is null) return;
		// If applying is refused, the dialog stays open with Result unset and the inputs
		// untouched.
		if (!_canApply())
		{
			_status.Text = "Stop the active study before applying changes.";
			_status.ForeColor = _palette.Danger;
			return;
		}
		// Text is trimmed only when saved; the name check already ruled out a name that is empty
		// after trimming.
		Result = new CustomVariableSettings(NameInput.Text.Trim(), DescriptionInput.Text.Trim(), UnitInput.Text.Trim(), _parsed);
		DialogResult = DialogResult.OK;
	}

	private TextBox Input(string text) => new() { Text = text, AutoSize = false, Dock = DockStyle.Fill, BorderStyle = BorderStyle.FixedSingle, BackColor = _palette.Field, ForeColor = _palette.Text };
	private Label Caption(string text) => new() { Text = text, AutoSize = true, Font = OwnFont("Segoe UI", 10, FontStyle.Bold), ForeColor = _palette.Text, Margin = Padding.Empty, Padding = new Padding(0, 2, 0, 0) };
	private CustomVariableCard Card(int height) => new(_palette) { Height = height, Padding = new Padding(18), BackColor = _palette.Canvas };

	private Button Button(string text, bool primary)
	{
		var button = new Button { Text = text, Height = 42, FlatStyle = FlatStyle.Flat, BackColor = primary ? _palette.Accent : _palette.Surface, ForeColor = primary ? _palette.OnAccent : _palette.Text, Cursor = Cursors.Hand, Margin = new Padding(8, 0, 0, 0), UseVisualStyleBackColor = false };
		button.FlatAppearance.BorderSize = primary ? 0 : 1;
		button.FlatAppearance.BorderColor = _palette.Line;
		// The primary button keeps its accent colour on hover; only the secondary one turns to the
		// soft accent.
		button.FlatAppearance.MouseOverBackColor = primary ? _palette.Accent : _palette.AccentSoft;
		_tips.SetToolTip(button, primary ? "Apply the validated list and metadata. Enter in the values field only adds a line." : "Discard changes and keep the original variable.");
		return button;
	}

	/// <summary>
	/// Every font this form creates is kept in _fonts so Dispose can release it.
	/// </summary>
	private Font OwnFont(string family, float size, FontStyle style = FontStyle.Regular)
	{
		var font = new Font(family, size, style); _fonts.Add(font); return font;
	}

	protected override void Dispose(bool disposing)
	{
		// Fonts are released after the base disposes the controls that use them, and only on an
		// explicit dispose, not from the finalizer.
		base.Dispose(disposing);
		if (!disposing) return;
		_tips.Dispose();
		foreach (var font in _fonts) font.Dispose();
	}
}

/// <summary>
/// Record equality compares the Values array by reference, so two settings with the same numbers in
/// different arrays are not equal.
/// </summary>
internal sealed record CustomVariableSettings(string Name, string Description, string Unit, decimal[] Values);

internal static class CustomVariableValues
{
	/// <summary>
	/// Splits on commas, semicolons, spaces, tabs and line breaks, and drops empty pieces, so "0.1,
	/// 0.2;0.3" gives three values. A decimal comma is not supported: "0,3" becomes the two values
	/// 0 and 3. Parsing uses the invariant culture with NumberStyles.Float, so signs and exponents
	/// such as 1e-3 are accepted and thousands separators are not. An out-of-range number makes
	/// TryParse fail and is reported like any other invalid item.
	/// </summary>
	internal static decimal[] Parse(string text)
	{
		// 从左到右保留输入顺序，且不重排。
		var tokens = text.Split([',', ';', ' ', '\r', '\n', '\t'], StringSplitOptions.RemoveEmptyEntries);
		if (tokens.Length == 0) throw new FormatException("Enter at least one value.");
		var values = new decimal[tokens.Length];
		var seen = new HashSet<decimal>(tokens.Length);
		for (var index = 0; index < tokens.Length; ++index)
		{
			if (!decimal.TryParse(tokens[index], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value))
				throw new FormatException($"Item {index + 1} is not a valid number: {ShortToken(tokens[index])}. Use a decimal point, such as 0.3.");
			// Duplicates are found by decimal equality, so "1" and "1.0" clash even though they
			// are written differently; the message gives the 1-based position of the later one.
			if (!seen.Add(value)) throw new FormatException($"Item {index + 1} repeats {Format(value)}. Each value must be unique.");
			values[index] = value;
		}
		return values;
	}

	/// <summary>
	/// Invariant formatting keeps the decimal's scale, so 1.50 shows as "1.50".
	/// </summary>
	internal static string Format(decimal value) => value.ToString(System.Globalization.CultureInfo.InvariantCulture);
	/// <summary>
	/// Keeps error messages short: a token longer than 24 characters is cut to its first 24 and an
	/// ellipsis is added.
	/// </summary>
	private static string ShortToken(string token) => token.Length <= 24 ? token : token[..24] + "…";
}

internal static class DesktopLauncher
{
	[System.Runtime.InteropServices.DllImport("user32.dll")]
	private static extern bool SetForegroundWindow(IntPtr handle);

	[System.Runtime.InteropServices.DllImport("user32.dll")]
	private static extern bool ShowWindow(IntPtr handle, int command);

	/// <summary>
	/// Any running desktop process with a main window is shown and brought to the front instead of
	/// starting a second copy; processes without a window are skipped. The executable is started
	/// with no arguments only when none is found.
	/// </summary>
	public static void Open(string configuredPath)
	{
		if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("This study release supports Windows.");
		foreach (var running in System.Diagnostics.Process.GetProcessesByName("Telretec.AltaVex.Desktop"))
		using (running)
		{
			if (running.MainWindowHandle != IntPtr.Zero)
			{
				ShowWindow(running.MainWindowHandle, 9);
				SetForegroundWindow(running.MainWindowHandle);
				return;
			}
		}
		Start(configuredPath, "");
	}

	/// <summary>
	/// Starts the desktop app on the analysis of a saved study folder, from the registered or
	/// portable installation.
	/// </summary>
	public static void OpenAnalysis(string folder)
	{
		if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("This study release supports Windows.");
		Start(DesktopInstallation.RegisteredPath, "\"" + folder + "\"");
	}

	/// <summary>
	/// The portable path is resolved relative to the assembly that the component server reports for
	/// the fixed component id, and falls back to this class's own assembly if none is found. A
	/// missing executable throws FileNotFoundException with the resolved path, and the process is
	/// started through the shell.
	/// </summary>
	private static void Start(string configuredPath, string arguments)
	{
		var pluginAssemblyPath = global::Grasshopper.Instances.ComponentServer.FindAssemblyByObject(new Guid("DB1F4918-293B-4D27-B35F-09AE7AF67112"))?.Location;
		if (string.IsNullOrWhiteSpace(pluginAssemblyPath)) pluginAssemblyPath = typeof(DesktopLauncher).Assembly.Location;
		var resolved = PortableDesktopPath.Resolve(configuredPath, pluginAssemblyPath);
		if (!File.Exists(resolved)) throw new FileNotFoundException("Copy the entire AltaVex folder, including Desktop, next to the GHA; or set App Path to the executable.", resolved);
		System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(resolved, arguments) { UseShellExecute = true });
	}
}
#pragma warning restore WFO3000
