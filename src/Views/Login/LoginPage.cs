/*
 * Runs the login form: it builds a two-column layout in code (brand mark on the left, a form card
 * on the right), copies each text box edit into a LoginViewModel, and redraws the controls from
 * that view model in SyncState. Input edits, view-model property changes and session state changes
 * all reach SyncState through QueueSync, which runs it at once on the UI thread or posts it there.
 * The click handlers await the view model's submit or signup call and turn any exception into a
 * localized error. ApplyLanguage sets the localized texts and mirrors only the form card for
 * Arabic.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using GalriTo.Core;
using GalriTo.Core.Models;
using GalriTo.Core.Services;
using GalriTo.ViewModels;
using System;
using Windows.Foundation;
using Windows.UI;

namespace GalriTo.Views.Login;

public sealed class LoginPage : UserControl
{
    private readonly LoginViewModel _viewModel;
    private readonly TextBlock _welcomeText = new();
    private readonly TextBox _codeBox = new();
    private readonly TextBox _userBox = new();
    private readonly PasswordBox _passBox = new();
    private readonly TextBlock _errorText = new();
    private readonly TextBlock _statusText = new();
    private readonly Button _startButton = new();
    private readonly Button _signupButton = new();
    private readonly Border _formCard = new();

    public LoginPage(AppSession session)
    {
        _viewModel = new LoginViewModel(session);

        FontFamily = LocalAssets.Family;
        // Build must run before ApplyLanguage and SyncState, because both write to the controls
        // that Build places into the visual tree.
        Content = Build();

        ApplyLanguage();

        // Each edit goes to the view model first and then triggers a redraw, so the view model
        // always holds the latest typed values when a submit reads them.
        _codeBox.TextChanged += (_, _) => { _viewModel.Code = _codeBox.Text; QueueSync(); };
        _userBox.TextChanged += (_, _) => { _viewModel.Username = _userBox.Text; QueueSync(); };
        _passBox.PasswordChanged += (_, _) => { _viewModel.Password = _passBox.Password; QueueSync(); };
        _viewModel.PropertyChanged += (_, _) => QueueSync();
        session.StateChanged += QueueSync;

        // The handlers are attached before the saved account is bound. Text written into the boxes
        // there therefore flows back through them into the view model.
        BindSavedAccount();
        SyncState();
    }

    /// <summary>
    /// Pulls the saved account into the view model, then pushes its code, username and password
    /// into the boxes. The inequality checks skip any box whose content already matches, so no
    /// write happens in that case.
    /// </summary>
    public void BindSavedAccount()
    {
        _viewModel.LoadSavedAccount();

        if (_codeBox.Text != _viewModel.Code) _codeBox.Text = _viewModel.Code;
        if (_userBox.Text != _viewModel.Username) _userBox.Text = _viewModel.Username;
        if (_passBox.Password != _viewModel.Password) _passBox.Password = _viewModel.Password;

        QueueSync();
    }

    private UIElement Build()
    {
        Grid root = new();
        root.Background = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(1, 1),
            GradientStops =
            {
                new GradientStop { Color = Color.FromArgb(0x33, 0xD4, 0xA6, 0x4A), Offset = 0 },
                new GradientStop { Color = Color.FromArgb(0xFF, 0x0B, 0x0B, 0x0C), Offset = 0.45 }
            }
        };

        Grid content = new()
        {
            MaxWidth = 980,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Padding = new Thickness(48, 32, 48, 32),
            ColumnSpacing = 64,
            FlowDirection = FlowDirection.LeftToRight
        };
        // The brand column takes whatever width the fixed 360-wide form column leaves. At the 980
        // maximum, that is 980 − 96 padding − 64 spacing − 360 = 460.
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(360) });

        UIElement brand = LocalAssets.BrandMark(260);
        // BrandMark returns a plain UIElement, so alignment and margin are set only when it is
        // also a FrameworkElement.
        if (brand is FrameworkElement brandElement)
        {
            brandElement.HorizontalAlignment = HorizontalAlignment.Center;
            brandElement.VerticalAlignment = VerticalAlignment.Center;
            brandElement.Margin = new Thickness(0, 0, 8, 0);
        }
        content.Children.Add(brand);

        _formCard.Background = (Brush)Application.Current.Resources["BrushCard"];
        _formCard.BorderBrush = (Brush)Application.Current.Resources["BrushBorder"];
        _formCard.BorderThickness = new Thickness(1);
        _formCard.CornerRadius = new CornerRadius(14);
        _formCard.Padding = new Thickness(20);
        _formCard.VerticalAlignment = VerticalAlignment.Center;
        _formCard.MinHeight = 340;
        Grid.SetColumn(_formCard, 1);

        StackPanel form = new() { Spacing = 8 };

        _welcomeText.FontFamily = LocalAssets.Family;
        _welcomeText.FontWeight = FontWeights.Bold;
        _welcomeText.FontSize = 20;
        _welcomeText.Foreground = new SolidColorBrush(Colors.White);
        form.Children.Add(_welcomeText);

        _codeBox.Style = (Style)Application.Current.Resources["FieldTextBoxStyle"];
        form.Children.Add(_codeBox);

        _userBox.Style = (Style)Application.Current.Resources["FieldTextBoxStyle"];
        form.Children.Add(_userBox);

        _passBox.Style = (Style)Application.Current.Resources["FieldPasswordStyle"];
        form.Children.Add(_passBox);

        _errorText.FontSize = 12;
        _errorText.Foreground = new SolidColorBrush(Color.FromArgb(0xFF, 0xFF, 0x6B, 0x6B));
        _errorText.TextWrapping = TextWrapping.Wrap;
        // Both message lines start collapsed; SyncState shows each one only while its text is
        // non-empty.
        _errorText.Visibility = Visibility.Collapsed;
        form.Children.Add(_errorText);

        _statusText.FontSize = 12;
        _statusText.Foreground = (Brush)Application.Current.Resources["BrushGold"];
        _statusText.TextWrapping = TextWrapping.Wrap;
        _statusText.Visibility = Visibility.Collapsed;
        form.Children.Add(_statusText);

        _startButton.Style = (Style)Application.Current.Resources["GoldButtonStyle"];
        _startButton.Click += OnStartClick;
        form.Children.Add(_startButton);

        _signupButton.Style = (Style)Application.Current.Resources["GhostButtonStyle"];
        _signupButton.Click += OnSignupClick;
        form.Children.Add(_signupButton);

        _formCard.Child = form;
        content.Children.Add(_formCard);

        root.Children.Add(content);
        return root;
    }

    public void ApplyLanguage()
    {
        AppLanguage language = App.Session.Settings.Current.Language;

        _welcomeText.Text = L10n.T(L10nKey.Welcome, language);
        _codeBox.PlaceholderText = L10n.T(L10nKey.Code, language);
        _userBox.PlaceholderText = L10n.T(L10nKey.User, language);
        _passBox.PlaceholderText = L10n.T(L10nKey.Pass, language);
        _startButton.Content = L10n.T(L10nKey.Start, language);
        _signupButton.Content = L10n.T(L10nKey.SignUp, language);

        // The page itself stays left-to-right so the brand stays on the left. Only the form card
        // switches to right-to-left when the language is Arabic.
        FlowDirection = FlowDirection.LeftToRight;
        _formCard.FlowDirection = language == AppLanguage.Arabic ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

        SyncState();
    }

    /// <summary>
    /// An async void handler has no caller to observe a failure, so every exception is caught here.
    /// It is logged, converted to a localized message, and the status line is cleared. The redraw
    /// runs after both success and failure.
    /// </summary>
    private async void OnStartClick(object sender, RoutedEventArgs e)
    {
        try
        {
            await _viewModel.SubmitAsync();
        }
        catch (Exception exception)
        {
            CrashLog.Write("Login start click failed", exception);
            _viewModel.ErrorMessage = LoginErrorText.From(exception, App.Session.Settings.Current.Language);
            _viewModel.StatusMessage = null;
        }

        QueueSync();
    }

    private async void OnSignupClick(object sender, RoutedEventArgs e)
    {
        try
        {
            await _viewModel.OpenSignupAsync();
        }
        catch (Exception exception)
        {
            CrashLog.Write("Login signup click failed", exception);
            _viewModel.ErrorMessage = LoginErrorText.From(exception, App.Session.Settings.Current.Language);
            _viewModel.StatusMessage = null;
        }

        QueueSync();
    }

    /// <summary>
    /// View-model and session events may be raised off the UI thread, and the controls may only be
    /// touched from it. Off-thread calls are therefore posted to the page's dispatcher queue rather
    /// than run directly.
    /// </summary>
    private void QueueSync()
    {
        if (DispatcherQueue.HasThreadAccess)
        {
            SyncState();
            return;
        }

        DispatcherQueue.TryEnqueue(SyncState);
    }

    private void SyncState()
    {
        // The session's auth error is copied in only when the view model shows no error and no
        // attempt is running. A message already shown, or an attempt in progress, therefore takes
        // priority. If that write raises PropertyChanged, the nested SyncState finds the error
        // already set and does not copy it again.
        if (string.IsNullOrWhiteSpace(_viewModel.ErrorMessage)
            && !string.IsNullOrWhiteSpace(App.Session.AuthError)
            && !_viewModel.IsBusy)
        {
            _viewModel.ErrorMessage = App.Session.AuthError;
        }

        bool busy = _viewModel.IsBusy;

        _startButton.IsEnabled = !busy;
        _startButton.Opacity = busy ? 0.6 : 1;
        // The Start caption is rewritten on every sync using the current language, so it matches
        // the language setting each time the state is redrawn.
        _startButton.Content = L10n.T(L10nKey.Start, App.Session.Settings.Current.Language);

        string error = _viewModel.ErrorMessage ?? "";
        _errorText.Text = error;
        _errorText.Visibility = string.IsNullOrEmpty(error) ? Visibility.Collapsed : Visibility.Visible;

        string status = _viewModel.StatusMessage ?? "";
        _statusText.Text = status;
        _statusText.Visibility = string.IsNullOrEmpty(status) ? Visibility.Collapsed : Visibility.Visible;

        // Sign-up stays disabled both while a sign-in is busy and while the sign-up flow is still
        // opening, so neither action can start during the other.
        _signupButton.IsEnabled = !_viewModel.IsOpeningSignup && !busy;
        _codeBox.IsEnabled = !busy;
        _userBox.IsEnabled = !busy;
        _passBox.IsEnabled = !busy;
    }
}
