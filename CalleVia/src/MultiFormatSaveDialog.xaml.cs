/*
 * Lets the user pick a base name, a folder and several document formats, then builds a save plan
 * for them. Each format row is a FormatChoice whose Help text shows why it is unavailable or,
 * otherwise, its preview file name. Pressing Save inspects the folder on a background task. With
 * no existing files the plan is accepted at once. Otherwise the form swaps to a review page, and a
 * second press accepts the pending plan, while Back returns to editing.
 */
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using CalleVia.Editor;
using CalleVia.Models;
using CalleVia.Services;

namespace CalleVia;

using DocumentFormat = CalleVia.Models.DocumentFormat;

internal partial class MultiFormatSaveDialog : Window {
	private readonly IReadOnlyCollection<string> _protectedPaths;
	private readonly FormatChoice[] _choices;
	private MultiFormatSavePlan? _pending;
	private bool _inspecting;
	private double _editingHeight;
	/// <summary>
	/// Cancelled when the window closes, so a late inspection result does not touch a closed
	/// dialog.
	/// </summary>
	private CancellationTokenSource? _inspection;
	private sealed class FormatChoice : INotifyPropertyChanged {
		private string? _reason;
		private bool _selected;
		private string _previewName;
		public FormatChoice(DocumentFormat format, string label, bool selected) {
			Format = format;
			Label = label;
			_selected = selected;
			_previewName = "";
		}
		public DocumentFormat Format { get; }
		public string Label { get; }
		internal string? UnavailableReason {
			get => _reason;
			set {
				if (_reason == value) return;
				_reason = value;
				// Both Available and Help are derived from the reason, so both bindings are
				// notified.
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Available)));
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Help)));
			}
		}
		public bool Available => _reason is null;
		/// <summary>
		/// Falls back to the preview name, which is why PreviewName also raises a Help change.
		/// </summary>
		public string Help => _reason ?? PreviewName;
		public bool Selected {
			get => _selected;
			set {
				if (_selected == value) return;
				_selected = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Selected)));
			}
		}
		public string PreviewName {
			get => _previewName;
			set {
				if (_previewName == value) return;
				_previewName = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PreviewName)));
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Help)));
			}
		}
		public event PropertyChangedEventHandler? PropertyChanged;
	}
	internal MultiFormatSaveDialog(string baseName, string folder,
		DocumentFormat currentFormat, IEnumerable<string> rememberedFormats,
		IReadOnlyCollection<string>? protectedPaths = null) {
		// Copies the caller's collection into an array, or uses an empty one when null.
		_protectedPaths = protectedPaths?.ToArray() ?? [];
		var initial = MultiFormatSavePlan.InitialFormats(currentFormat, rememberedFormats);
		_choices = DocumentFormatPicker.Targets
			.Select(option => new FormatChoice(option.Format,
				option.Format == DocumentFormat.PlainText ? "Plain text" : option.Label,
				initial.Contains(option.Format)))
			.ToArray();
		InitializeComponent();
		FormatList.ItemsSource = _choices;
		BaseNameInput.Text = baseName;
		FolderInput.Text = folder;
		// Aborts an inspection still running when the window closes.
		Closed += (_, _) => _inspection?.Cancel();
		Loaded += (_, _) => {
			ThemeManager.ApplyNativeChrome(this,
				SystemParameters.HighContrast ? ThemeVariant.Light : CaptionTheme);
			foreach (var choice in _choices) {
				// With no UnavailableFormats dictionary this yields null, so every format stays
				// available; unavailable formats are also deselected.
				choice.UnavailableReason = UnavailableFormats?.GetValueOrDefault(choice.Format);
				if (!choice.Available) choice.Selected = false;
			}
			// If filtering left nothing selected, the first available format is picked; with none
			// available, nothing is selected.
			if (!_choices.Any(choice => choice.Selected))
				_choices.FirstOrDefault(choice => choice.Available)
					?.Selected = true;
			UpdateChoices();
			BaseNameInput.Focus();
			BaseNameInput.SelectAll();
		};
	}
	internal IReadOnlyDictionary<DocumentFormat, string>? FormatNotes { get; init; }
	internal IReadOnlyDictionary<DocumentFormat, string>? UnavailableFormats { get; init; }
	internal ThemeVariant CaptionTheme { get; init; }
	internal MultiFormatSavePlan? Plan { get; private set; }
	private void InputsChanged(object sender, RoutedEventArgs e) => UpdateChoices();
	private void Format_Click(object sender, RoutedEventArgs e) => UpdateChoices();
	private void UpdateChoices() {
		// XAML event handlers can run while InitializeComponent is still
		// connecting elements that belong to lower in the form. Ignore those
		// construction notifications; every field is populated once loaded.
		if (SaveButton is null) return;
		SetStatus(null);
		foreach (var choice in _choices)
			choice.PreviewName = MultiFormatSavePlan.FileName(
				BaseNameInput.Text, choice.Format);
		var selected = _choices.Where(choice => choice.Selected).ToArray();
		var available = _choices.Count(choice => choice.Available);
		// Tri-state: none selected is unchecked, all available selected is checked, anything
		// between is indeterminate (for example 2 of 3 available gives null).
		AllFormats.IsChecked = selected.Length == 0 ? false :
			selected.Length == available ? true : null;
		AllFormats.IsEnabled = available > 0;
		SaveButton.Content = selected.Length == 1 ? "Save 1 copy" :
			$"Save {selected.Length} copies";
		SaveButton.IsEnabled = selected.Length > 0 &&
			BaseNameInput.Text.Length > 0 && FolderInput.Text.Length > 0;
		// Joins the notes of the selected formats, skipping blank ones and showing identical notes
		// once.
		NotesText.Text = string.Join(Environment.NewLine,
			selected.Select(choice => FormatNotes?.GetValueOrDefault(
					choice.Format))
				.Where(note => !string.IsNullOrWhiteSpace(note))
				.Distinct(StringComparer.Ordinal));
		NotesText.Visibility = NotesText.Text.Length == 0
			? Visibility.Collapsed : Visibility.Visible;
	}
	private void SelectAll_Click(object sender, RoutedEventArgs args) {
		// If any available format is unselected, all available ones are selected; otherwise every
		// choice is cleared.
		var selectAll = _choices.Any(choice => choice.Available && !choice.Selected);
		foreach (var choice in _choices)
			choice.Selected = selectAll && choice.Available;
		UpdateChoices();
	}
	private void Browse_Click(object sender, RoutedEventArgs args) {
		var dialog = new Microsoft.Win32.OpenFolderDialog {
			Title = "Choose a folder for the saved copies",
			ClientGuid = FileDialogLocation.OpenFolderClientGuid
		};
		// The previous folder seeds the picker only when it is a local drive path.
		if (FileDialogLocation.IsLocalDrivePath(FolderInput.Text))
			dialog.InitialDirectory = FolderInput.Text;
		if (dialog.ShowDialog(this) == true) FolderInput.Text = dialog.FolderName;
	}
	private void Back_Click(object sender, RoutedEventArgs args) {
		_pending = null;
		Review.Visibility = BackButton.Visibility = Visibility.Collapsed;
		Form.Visibility = Visibility.Visible;
		// Restores the height saved when the review page was shown.
		Height = _editingHeight;
		// Enter confirms Save again only after leaving the review page.
		SaveButton.IsDefault = true;
		UpdateChoices();
		BaseNameInput.Focus();
	}
	private async void Save_Click(object sender, RoutedEventArgs args) {
		// On the review page, Save means Replace and accepts the plan already inspected.
		if (_pending is not null) {
			Accept(_pending);
			return;
		}
		// Blocks a second inspection while one is being awaited.
		if (_inspecting) return;
		var name = BaseNameInput.Text;
		var folder = FolderInput.Text;
		if (name.Length == 0 || folder.Length == 0) return;
		var formats = _choices.Where(choice => choice.Selected)
			.Select(choice => choice.Format)
			.ToArray();
		if (formats.Length == 0) return;
		_inspecting = true;
		SaveButton.IsEnabled = false;
		SetStatus("Checking the folder...");
		// The local copy ties the later cancellation checks to this run's token source.
		var inspection = _inspection = new CancellationTokenSource();
		try {
			var plan = await Task.Run(() =>
				MultiFormatSavePlan.Inspect(name,
					folder, formats, _protectedPaths, inspection.Token));
			// The window was closed during inspection, so the UI is left alone.
			if (inspection.IsCancellationRequested) return;
			var conflicts = plan.Files.Where(file => file.Existing is not null)
				.Select(file => Path.GetFileName(file.Path))
				.ToArray();
			if (conflicts.Length == 0) {
				Accept(plan);
				return;
			}
			_inspecting = false;
			_pending = plan;
			// Saved so Back can restore the editing layout's height.
			_editingHeight = Height;
			Form.Visibility = Visibility.Collapsed;
			Review.Visibility = BackButton.Visibility = Visibility.Visible;
			ReviewTitle.Text = conflicts.Length == 1
				? "This file already exists and will be replaced:"
				: "These files already exist and will be replaced:";
			ReviewFolder.Text = folder;
			Conflicts.ItemsSource = conflicts;
			SetStatus(null);
			SaveButton.Content = "Replace";
			// Enter no longer confirms, so replacing files needs an explicit click.
			SaveButton.IsDefault = false;
			SaveButton.IsEnabled = true;
		} catch (Exception exception)
		when (exception is IOException or UnauthorizedAccessException or ArgumentException) {
			// A failure after the window closed is ignored.
			if (inspection.IsCancellationRequested) return;
			_inspecting = false;
			UpdateChoices();
			SetStatus($"The copies could not be prepared: {exception.Message}");
		}
	}
	private void Accept(MultiFormatSavePlan plan) {
		Plan = plan;
		// Setting DialogResult closes a window shown with ShowDialog; callers then read Plan.
		DialogResult = true;
	}
	private void SetStatus(string? message) {
		// An empty or null message hides the status line.
		Status.Text = message ?? "";
		Status.Visibility = string.IsNullOrEmpty(message)
			? Visibility.Collapsed : Visibility.Visible;
	}
}
