/*
 * Builds a collapsible, searchable help list from a fixed table of question-and-answer sections
 * and shows it as a modal page. The constructor creates one bordered panel per section and one row
 * per item. It records each row's views in _rows and each answer's overlay button and question in
 * _buttons. Show is the one place that opens or closes an answer, keeping visibility, arrow and
 * spoken description in step. Search walks _rows section by section, while the navigation handlers
 * use _closing to ignore repeat taps.
 */
using System.Globalization;
using System.Linq;
using Ixvalio.MediaEncryptor.Core;
using Ixvalio.MediaEncryptor.Resources.Strings;
using Microsoft.Maui.Controls.Shapes;

namespace Ixvalio.MediaEncryptor;

public partial class HelpPage : ContentPage
{
	internal static readonly Uri SupportUri = new Uri("https://support.example/");

	/// <summary>
	/// The order here sets display order, and the constructor opens the first item of the first
	/// section, so this table must not be empty.
	/// </summary>
	private static readonly (string Section, HelpItem[] Items)[] Sections =
	{
		(AppResources.Help_SectionPassword, new[] { new HelpItem(AppResources.Help_Q1, AppResources.Help_A1), new HelpItem(AppResources.Help_Q4, AppResources.Help_A4) }),
		(AppResources.Help_SectionPrivacy, new[] { new HelpItem(AppResources.Help_Q2, AppResources.Help_A2), new HelpItem(AppResources.Help_Q7, Purchases.HelpPrivacy) }),
		(AppResources.Help_SectionFiles, new[] { new HelpItem(AppResources.Help_Q8, AppResources.Help_A8), new HelpItem(AppResources.Help_Q5, AppResources.Help_A5), new HelpItem(AppResources.Help_Q3, AppResources.Help_A3) }),
		(AppResources.Help_SectionPro, new[] { new HelpItem(AppResources.Help_Q6, Purchases.HelpPro) })
	};

	private bool _closing;
	/// <summary>
	/// One entry per item in display order; Section holds the item's group, so search can hide a
	/// whole section when none of its rows match.
	/// </summary>
	private readonly List<(HelpItem Item, View Section, View Row, BoxView Divider, Label Answer, Image Arrow)> _rows = new List<(HelpItem Item, View Section, View Row, BoxView Divider, Label Answer, Image Arrow)>();
	/// <summary>
	/// Keyed by answer label so Show can find the overlay button whose screen-reader description it
	/// updates.
	/// </summary>
	private readonly Dictionary<Label, (Button Button, string Question)> _buttons = new Dictionary<Label, (Button Button, string Question)>();

	public HelpPage()
	{
		InitializeComponent();
		// Escape goes through the back-button path, so it ends in OnBackButtonPressed and the same
		// guarded close.
		PageKeys.OnEscape(this, () => SendBackButtonPressed());
		PageKeys.OnKey(this, KeyAction.Boss, () => AppLock.Boss(Window));

		// Each colors[...] lookup below is cast directly, so a missing key or a value of another
		// type makes the constructor throw.
		ResourceDictionary colors = Application.Current!.Resources;
		foreach ((string section, HelpItem[] items) in Sections)
		{
			VerticalStackLayout faq = new VerticalStackLayout();
			Label heading = new Label
			{
				Text = section,
				FontSize = 12,
				FontFamily = "OpenSansSemibold",
				CharacterSpacing = 0.5,
				TextTransform = TextTransform.Uppercase,
				TextColor = (Color)colors["TextMuted"],
				Margin = new Thickness(16, 0)
			};
			SemanticProperties.SetHeadingLevel(heading, SemanticHeadingLevel.Level2);
			Border panel = new Border
			{
				BackgroundColor = (Color)colors["Surface"],
				Stroke = (Color)colors["Outline"],
				StrokeThickness = 1,
				StrokeShape = new RoundRectangle { CornerRadius = 12 },
				Padding = 0,
				Content = faq
			};
			VerticalStackLayout group = new VerticalStackLayout
			{
				Spacing = 6,
				Children = { heading, panel }
			};

			foreach (HelpItem item in items)
			{
				BoxView divider = new BoxView
				{
					HeightRequest = 1,
					Color = (Color)colors["Outline"],
					IsVisible = faq.Count > 0
				};
				Image arrow = new Image
				{
					Source = "chevron_down.png",
					WidthRequest = 18,
					HeightRequest = 18,
					VerticalOptions = LayoutOptions.Center
				};
				Label answer = new Label
				{
					Text = item.Answer,
					FontSize = 14,
					TextColor = (Color)colors["TextMuted"],
					LineBreakMode = LineBreakMode.WordWrap,
					Padding = new Thickness(16, 0, 16, 14),
					IsVisible = false
				};
				Button button = new Button { Style = (Style)colors["RowButton"] };
				button.Clicked += (_, _) =>
				{
					Show(answer, arrow, !answer.IsVisible);
					SemanticScreenReader.Default.Announce(answer.IsVisible ? AppResources.Help_AnswerShown : AppResources.Help_AnswerHidden);
				};
				// Whole-row target: the header is the disclosure control.
				Grid head = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) }, ColumnSpacing = 12, Padding = new Thickness(16, 12), MinimumHeightRequest = 52 };
				head.Add(new Label { Text = item.Question, FontSize = 14, FontFamily = "OpenSansSemibold", TextColor = (Color)colors["TextPrimary"], LineBreakMode = LineBreakMode.WordWrap, VerticalOptions = LayoutOptions.Center });
				head.Add(arrow, 1, 0);
				// The header is hidden from accessibility, so the button laid over it in the same
				// grid is the one control that gets read out.
				AutomationProperties.SetExcludedWithChildren(head, true);
				// This must be registered before the Show call below, because Show reads this
				// entry and would throw without it.
				_buttons[answer] = (button, item.Question);
				Show(answer, arrow, false);
				VerticalStackLayout row = new VerticalStackLayout
				{
					Children =
					{
						divider,
						new Grid { Children = { head, button } },
						answer
					}
				};
				faq.Add(row);
				_rows.Add((item, group, row, divider, answer, arrow));
			}
			pnSections.Add(group);
		}
		// Every row starts closed, and this opens only the first item of the first section.
		Show(_rows[0].Answer, _rows[0].Arrow, true);
	}
	private void Show(Label answer, Image arrow, bool open)
	{
		answer.IsVisible = open;
		arrow.Rotation = open ? 180 : 0;
		(Button button, string question) = _buttons[answer];
		SemanticProperties.SetDescription(button, string.Format(CultureInfo.CurrentCulture, AppResources.Help_QuestionState, question, open ? AppResources.Help_AnswerShown : AppResources.Help_AnswerHidden));
	}

	private void Search_TextChanged(object sender, TextChangedEventArgs e)
	{
		string filter = e.NewTextValue?.Trim() ?? string.Empty;
		// Null text counts as empty, and with an empty filter every Contains check is true, so all
		// rows show, all collapse and the intro returns.
		bdIntro.IsVisible = filter.Length == 0;
		foreach (View section in _rows.Select(row => row.Section).Distinct())
		{
			bool first = true;
			foreach ((HelpItem item, View _, View row, BoxView divider, Label answer, Image arrow) in _rows.Where(row => Equals(row.Section, section)))
			{
				// Searching expands the matching answers.
				row.IsVisible = item.Question.Contains(filter, StringComparison.CurrentCultureIgnoreCase) || item.Answer.Contains(filter, StringComparison.CurrentCultureIgnoreCase);
				Show(answer, arrow, row.IsVisible && filter.Length > 0);
				// If a section's rows match as no, yes, yes, then first stays true past row one.
				// Row two shows with no divider and clears first, and row three shows with a
				// divider.
				divider.IsVisible = row.IsVisible && !first;
				first &= !row.IsVisible;
			}
			// Walk all rows before deciding: do not break early or a later
			// match keeps the section visible and leaves a stale divider.
			section.IsVisible = !first;
		}
	}

	private async void Intro_Clicked(object sender, EventArgs e)
	{
		// Onboarding opens only while this page is the top modal and not closing, so a repeat tap
		// cannot stack a second copy.
		if (_closing || Navigation.ModalStack.LastOrDefault() != this)
			return;

		await Navigation.PushModalAsync(new OnboardingPage(true));
	}

	private async void Support_Clicked(object sender, EventArgs e)
	{
		await Launcher.Default.OpenAsync(SupportUri);
	}

	private async void Back_Clicked(object sender, EventArgs e)
	{
		if (_closing)
			return;

		// This is set before awaiting, so a second tap or back press during the pop returns early
		// instead of popping another page.
		_closing = true;
		await Navigation.PopModalAsync();
	}

	protected override bool OnBackButtonPressed()
	{
		Back_Clicked(this, EventArgs.Empty);
		// Returning true stops the platform's own back handling, so the page closes only through
		// Back_Clicked.
		return true;
	}
}
