/*
 * Shows a themed modal message box that stands in for MessageBox and returns a MessageBoxResult.
 * The constructor turns the button set and image kind into captions, icon visibilities and
 * colours, using the launcher's current language, and binds the window to itself. Show picks an
 * owner, runs the dialog and maps a close with no recorded result to the same default that the
 * close button and Escape give. If building or showing the window fails, the standard MessageBox
 * is shown instead.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Updater
{
    public partial class NotificationWindow : Window
    {
        /// <summary>
        /// Kept so the click handlers can map the two visible buttons back to the result kinds of
        /// the requested button set.
        /// </summary>
        private readonly MessageBoxButton _buttons;

        public string Header { get; private set; }
        public string Text { get; private set; }
        public string PrimaryButtonText { get; private set; }
        public string SecondaryButtonText { get; private set; }
        public Visibility SecondaryButtonVisibility { get; private set; }
        public string CloseText { get; private set; }
        public string IconText { get; private set; }
        public string IconAsset { get; private set; }
        public Visibility InfoIconVisibility { get; private set; }
        public Visibility WarningIconVisibility { get; private set; }
        public Visibility ConfirmIconVisibility { get; private set; }
        public string TypeText { get; private set; }
        public Brush AccentBrush { get; private set; }
        public Brush IconSurfaceBrush { get; private set; }
        public MessageBoxResult Result { get; private set; }

        public NotificationWindow(
            string header,
            string text,
            MessageBoxButton buttons = MessageBoxButton.OK,
            MessageBoxImage image = MessageBoxImage.Information,
            string primaryButtonText = null,
            string secondaryButtonText = null)
        {
            Header = string.IsNullOrWhiteSpace(header) ? "RaldaRa Launcher" : header;
            Text = text ?? string.Empty;
            _buttons = buttons;
            CloseText = L("Закрыть", "Close", "ปิด");

            // All bound properties are set before InitializeComponent and the DataContext
            // assignment, so the bindings read their final values when they attach.
            ConfigureButtons(buttons);
            // Caller captions replace the defaults from ConfigureButtons only when they contain
            // non-whitespace text.
            if (!string.IsNullOrWhiteSpace(primaryButtonText)) PrimaryButtonText = primaryButtonText;
            if (!string.IsNullOrWhiteSpace(secondaryButtonText)) SecondaryButtonText = secondaryButtonText;
            ConfigureIcon(image);

            InitializeComponent();
            DataContext = this;
            // Focus is set in Loaded because the button cannot take keyboard focus before the
            // window is shown.
            Loaded += (sender, args) => PrimaryButton.Focus();
        }

        public static MessageBoxResult Show(
            Window owner,
            string text,
            string header = null,
            MessageBoxButton buttons = MessageBoxButton.OK,
            MessageBoxImage image = MessageBoxImage.Information)
        {
            try
            {
                // Without an owner it tries the active window, then the application's main window;
                // either can still be null.
                owner = owner
                    ?? Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
                    ?? Application.Current?.MainWindow;

                var window = new NotificationWindow(header, text, buttons, image);
                // WPF rejects an owner that has not been shown, so a hidden owner is skipped and
                // the dialog opens unowned.
                if (owner != null && owner.IsVisible)
                {
                    window.Owner = owner;
                }

                window.ShowDialog();
                // Result stays None when the window is closed some other way, for example from the
                // system menu, and then the button set's default is returned.
                return window.Result == MessageBoxResult.None ? DefaultResult(buttons) : window.Result;
            }
            catch
            {
                // Any failure while creating or showing the custom window falls back to the
                // standard message box with the same text, header, buttons and image.
                return MessageBox.Show(text ?? string.Empty, header ?? "RaldaRa Launcher", buttons, image);
            }
        }

        /// <summary>
        /// The dismiss answer is the negative one: OKCancel gives Cancel, YesNo and YesNoCancel
        /// give No, and OK or any other set gives OK.
        /// </summary>
        private static MessageBoxResult DefaultResult(MessageBoxButton buttons)
        {
            switch (buttons)
            {
                case MessageBoxButton.OKCancel:
                    return MessageBoxResult.Cancel;
                case MessageBoxButton.YesNo:
                case MessageBoxButton.YesNoCancel:
                    return MessageBoxResult.No;
                default:
                    return MessageBoxResult.OK;
            }
        }

        private void ConfigureButtons(MessageBoxButton buttons)
        {
            switch (buttons)
            {
                case MessageBoxButton.OKCancel:
                    PrimaryButtonText = L("OK", "OK", "ตกลง");
                    SecondaryButtonText = L("Отмена", "Cancel", "ยกเลิก");
                    SecondaryButtonVisibility = Visibility.Visible;
                    break;
                case MessageBoxButton.YesNo:
                // YesNoCancel gets the same two buttons as YesNo, so no button here produces
                // Cancel for it.
                case MessageBoxButton.YesNoCancel:
                    PrimaryButtonText = L("Да", "Yes", "ใช่");
                    SecondaryButtonText = L("Нет", "No", "ไม่");
                    SecondaryButtonVisibility = Visibility.Visible;
                    break;
                default:
                    PrimaryButtonText = L("OK", "OK", "ตกลง");
                    SecondaryButtonText = string.Empty;
                    SecondaryButtonVisibility = Visibility.Collapsed;
                    break;
            }
        }

        private void ConfigureIcon(MessageBoxImage image)
        {
            // All three icons are hidden first so exactly one becomes visible in the switch below.
            InfoIconVisibility = Visibility.Collapsed;
            WarningIconVisibility = Visibility.Collapsed;
            ConfirmIconVisibility = Visibility.Collapsed;

            switch (image)
            {
                // Error and Warning share the warning asset and differ only in caption and accent
                // colour.
                case MessageBoxImage.Error:
                    IconText = "!";
                    IconAsset = "pictures/ui/icon_warning.png";
                    WarningIconVisibility = Visibility.Visible;
                    TypeText = L("ОШИБКА", "ERROR", "ข้อผิดพลาด");
                    SetSemanticColors(Color.FromRgb(255, 100, 88));
                    break;
                case MessageBoxImage.Warning:
                    IconText = "!";
                    IconAsset = "pictures/ui/icon_warning.png";
                    WarningIconVisibility = Visibility.Visible;
                    TypeText = L("ПРЕДУПРЕЖДЕНИЕ", "WARNING", "คำเตือน");
                    SetSemanticColors(Color.FromRgb(245, 178, 67));
                    break;
                case MessageBoxImage.Question:
                    IconText = "?";
                    IconAsset = "pictures/ui/icon_confirm.png";
                    ConfirmIconVisibility = Visibility.Visible;
                    TypeText = L("ПОДТВЕРЖДЕНИЕ", "CONFIRMATION", "ยืนยัน");
                    SetSemanticColors(Color.FromRgb(168, 91, 255));
                    break;
                default:
                    IconText = "i";
                    IconAsset = "pictures/ui/icon_info.png";
                    InfoIconVisibility = Visibility.Visible;
                    TypeText = L("УВЕДОМЛЕНИЕ", "NOTIFICATION", "แจ้งเตือน");
                    SetSemanticColors(Color.FromRgb(226, 123, 34));
                    break;
            }
        }

        private void SetSemanticColors(Color accent)
        {
            AccentBrush = new SolidColorBrush(accent);
            // The surface uses the accent with alpha 34 of 255, about 13 percent opacity; for the
            // warning accent (245, 178, 67) that is ARGB (34, 245, 178, 67).
            IconSurfaceBrush = new SolidColorBrush(Color.FromArgb(34, accent.R, accent.G, accent.B));
        }

        /// <summary>
        /// Russian and Thai are matched explicitly; any other language value falls through to
        /// English.
        /// </summary>
        private static string L(string rus, string eng, string thai)
        {
            var lang = Updater.Localization.LangInfo.Lang;
            if (lang == Updater.Localization.Languages.Rus) return rus;
            if (lang == Updater.Localization.Languages.Thai) return thai;
            return eng;
        }

        private void PrimaryButton_Click(object sender, RoutedEventArgs e)
        {
            // The primary button means Yes for the Yes/No sets and OK for every other set.
            Result = _buttons == MessageBoxButton.YesNo || _buttons == MessageBoxButton.YesNoCancel
                ? MessageBoxResult.Yes
                : MessageBoxResult.OK;
            // Setting DialogResult closes the window opened by ShowDialog.
            DialogResult = true;
        }

        private void SecondaryButton_Click(object sender, RoutedEventArgs e)
        {
            // The secondary button is only visible for OKCancel, YesNo and YesNoCancel, so it
            // yields Cancel for OKCancel and No for the other two.
            Result = _buttons == MessageBoxButton.OKCancel ? MessageBoxResult.Cancel : MessageBoxResult.No;
            DialogResult = false;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Result = DefaultResult(_buttons);
            DialogResult = false;
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, so the state is checked first.
            if (e.LeftButton == MouseButtonState.Pressed) DragMove();
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape) return;
            // Escape is marked handled so no focused control also reacts to it, and then it closes
            // with the same default as the close button.
            e.Handled = true;
            Result = DefaultResult(_buttons);
            DialogResult = false;
        }
    }
}
